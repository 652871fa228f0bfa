/*
 * Checks how the report and deployment jobs behave when SQL Server cannot be reached. Each of
 * three report calls must return one fixed configuration message, and resource creation must fail
 * with the exact error a direct connection attempt gives.
 */
using System;
using System.Data.SqlClient;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Zalvario.Meep.Connector.QuanoRen.Tests
{
	/// <summary>
	/// The jobs that reach SQL Server, against a server that does not answer.
	/// </summary>
	public class UnreachableDatabaseTests
	{
		/// <summary>
		/// Port 1 on the loopback address, with a one-second connect timeout, so each connection
		/// attempt fails quickly instead of waiting on a default timeout.
		/// </summary>
		private const string ConnectionString = "Data Source=127.0.0.1,1;Initial Catalog=TWO;User ID=sa;Password=none;Connect Timeout=1";
		private const string ConfigurationMessage = "Unable to access the Zalvario Payment Service configuration. Run table Maintenance to ensure that the configuration table is created and loaded.";

		[Fact]
		public async Task ReportsAnswerWithTheConfigurationMessage()
		{
			IReportHandler reports = new ReportHandler();
			var from = new DateTime(2026, 1, 1);
			var to = new DateTime(2026, 12, 31);

			Assert.Equal(ConfigurationMessage, await reports.OutstandingChecksReportAsync(ConnectionString, "TWO", from, to, CancellationToken.None, 1));
			Assert.Equal(ConfigurationMessage, await reports.UnprocessedNvpMastercardTransactionsReportAsync(ConnectionString, "TWO", from, to, CancellationToken.None, 1));
			Assert.Equal(ConfigurationMessage, await reports.VendorPaymentMethodAsync(ConnectionString, "TWO", from, to, CancellationToken.None, 1));
		}

		[Fact]
		public void CreateResourcesReturnsTheConnectionError()
		{
			IDeployment deployment = new QuanoRenDeployment();

			// The expected text comes from a real failed open, so the assertion holds whatever
			// wording the SQL client library produces.
			var connectionError = Assert.Throws<SqlException>(() => new SqlConnection(ConnectionString).Open()).Message;

			// CreateResources reports failure through its return value and hands the connection
			// error back in the out parameter.
			Assert.False(deployment.CreateResources(ConnectionString, out var message));
			Assert.Equal(connectionError, message);
		}
	}
}
