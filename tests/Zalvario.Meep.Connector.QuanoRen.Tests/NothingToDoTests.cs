/*
 * Checks that the virtual-card handler and the remote-id manager answer with fixed results and
 * empty messages, with no work to do.
 */
using System.IO;
using Xunit;

namespace Zalvario.Meep.Connector.QuanoRen.Tests
{
	public class NothingToDoTests
	{
		/// <summary>
		/// This points SqlClient at TCP port 1 on loopback with a one-second connect timeout. A
		/// call that opened a connection would fail quickly instead of reaching a server.
		/// </summary>
		private const string ConnectionString = "Data Source=127.0.0.1,1;Connect Timeout=1";

		[Fact]
		public void VirtualCardCallsHaveNothingToDo()
		{
			IVcardHandler handler = new VcardHandler();
			var company = new CompanyConfiguration { DatabaseName = "TWO" };

			// CancelCard answers with this text for any payment id.
			Assert.Equal("Unable to cancel this payment", handler.CancelCard(ConnectionString, "TWO", 1));
			Assert.True(handler.ProcessPendingStatusChanges(ConnectionString, company, out var statusMessage));
			handler.ImportStatusChanges(ConnectionString, company, 1, 1, out var importMessage);
			Assert.True(handler.ProcessPendingOperationFiles(ConnectionString, company, out var operationMessage));
			handler.ProcessOperationFile(ConnectionString, company, new MemoryStream(), "operations.txt");
			Assert.True(handler.ProcessPendingInvoiceFiles(ConnectionString, company, out var invoiceMessage));
			Assert.True(handler.ProcessRetryInvoiceFiles(ConnectionString, company, out var retryMessage));
			// Each of the five out messages must be the empty string.
			Assert.All(new[] { statusMessage, importMessage, operationMessage, invoiceMessage, retryMessage }, Assert.Empty);
		}

		[Fact]
		public void RemoteIdListIsTheOneWildcard()
		{
			IRemoteIdManager manager = new RemoteIdManager();

			// The list holds exactly one entry, "*".
			Assert.Equal(new[] { "*" }, manager.GetRemoteIdList(ConnectionString, "TWO"));
		}
	}
}
