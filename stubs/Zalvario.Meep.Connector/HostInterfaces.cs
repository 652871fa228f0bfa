// Stands in for the Meep host's library: the host hands these types to its connectors.
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Zalvario.Meep.Connector
{
	public interface IDeployment
	{
		bool CreateResources(string connectionString, out string message);
	}

	public interface IPaymentProcessor
	{
		bool SendFile(string connectionString, string dbName, int fileId, out string result, out string filePath);
		bool ProcessResponse(string connectionString, string dbName, int fileId, out string errorMessage);
		bool CanDoActionInStatus(BatchAction action, FileStatus fileStatus, out bool withPrompt);
	}

	public interface IRemoteIdManager
	{
		List<string> GetRemoteIdList(string connectionString, string dbName);
	}

	public interface IReportHandler
	{
		Task<string> OutstandingChecksReportAsync(string connectionString, string dbName, DateTime fromDate, DateTime toDate, CancellationToken cancellationToken, int pollingRate);
		Task<string> UnprocessedNvpMastercardTransactionsReportAsync(string connectionString, string dbName, DateTime fromDate, DateTime toDate, CancellationToken cancellationToken, int pollingRate);
		Task<string> VendorPaymentMethodAsync(string connectionString, string dbName, DateTime fromDate, DateTime toDate, CancellationToken cancellationToken, int pollingRate);
	}

	public interface IVcardHandler
	{
		string CancelCard(string connectionString, string dbName, int pmtRcdId);
		bool ProcessPendingStatusChanges(string connectionString, CompanyConfiguration company, out string message);
		void ImportStatusChanges(string connectionString, CompanyConfiguration company, int fileId, int bankId, out string message);
		bool ProcessPendingOperationFiles(string connectionString, CompanyConfiguration company, out string message);
		void ProcessOperationFile(string connectionString, CompanyConfiguration company, Stream stream, string fileName);
		bool ProcessPendingInvoiceFiles(string connectionString, CompanyConfiguration company, out string message);
		bool ProcessRetryInvoiceFiles(string connectionString, CompanyConfiguration company, out string message);
	}

	public interface IVendorManagement
	{
		bool ImportPendingEnrollments(string connectionString, CompanyConfiguration company, bool changesOnly, out string message);
		bool GenerateMasterFile(string connectionString, string dbName, bool changesOnly, out string errorMessage);
	}

	public interface IRemoteBankAccount
	{
		void UpdateCheckbooks(SqlCommand command);
		void RebuildRemoteBankAccountsTable(CompanyConfiguration company, SqlCommand command);
	}
}
