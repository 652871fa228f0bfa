/*
 * Provides report entry points that only check the company configuration. Each method returns an
 * empty string when the check passes, or the message from Utils.GetInnerMessage when it fails.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Zalvario.Meep.Connector.QuanoRen.Http;
using Zalvario.Meep.Connector.QuanoRen.Mps;

namespace Zalvario.Meep.Connector.QuanoRen
{
	class ReportHandler : IReportHandler
	{
		/// <summary>
		/// This returns a new empty list on every call, so the locations fetched below are always
		/// empty.
		/// </summary>
		private IList<string> GetConfiguredLocations(string connectionString, string dbName)
		{
			return new List<string>();
		}

		public async Task<string> OutstandingChecksReportAsync(string connectionString, string dbName, DateTime fromDate, DateTime toDate, CancellationToken cancellationToken, int pollingRate)
		{

			// Nothing here is awaited, so the body runs synchronously and the returned task is
			// already complete when the caller receives it.
			try
			{
				var config = new Configuration();
				// A failed check is thrown so that the catch below turns its message into the
				// return value instead of a faulted task.
				if (!config.GetAndValidateConfiguration(connectionString, dbName, out var message))
					throw new Exception(message);

				var locations = GetConfiguredLocations(connectionString, dbName);
				return ""; // no check to do here
			}
			catch (Exception ex)
			{
				return Utils.GetInnerMessage(ex);
			}
		}

		public async Task<string> UnprocessedNvpMastercardTransactionsReportAsync(string connectionString, string dbName, DateTime fromDate, DateTime toDate, CancellationToken cancellationToken, int pollingRate)
		{
			try
			{
				var config = new Configuration();
				if (!config.GetAndValidateConfiguration(connectionString, dbName, out var message))
					throw new Exception(message);

				var locations = GetConfiguredLocations(connectionString, dbName);
				return ""; // no check to do here
			}
			catch (Exception ex)
			{
				return Utils.GetInnerMessage(ex);
			}
		}

		public async Task<string> VendorPaymentMethodAsync(string connectionString, string dbName, DateTime fromDate, DateTime toDate, CancellationToken cancellationToken, int pollingRate)
		{
			try
			{
				var config = new Configuration();
				if (!config.GetAndValidateConfiguration(connectionString, dbName, out var message))
					throw new Exception(message);

				var locations = GetConfiguredLocations(connectionString, dbName);
				return ""; // no check to do here
			}
			catch (Exception ex)
			{
				return Utils.GetInnerMessage(ex);
			}
		}
	}
}
