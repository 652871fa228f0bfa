// The start: does the Meep host's part for the QuanoRen connector, and no more. It creates each
// connector class that implements a host interface, as the host does, and runs each job once.
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using Zalvario.Meep.Connector;
using Zalvario.Meep.Connector.QuanoRen;

namespace Host
{
	static class Program
	{
		/// <summary>
		/// Returns 1 only when the arguments are unusable; once the jobs start it returns 0 even if
		/// some of them fail, because Run catches and prints their exceptions.
		/// </summary>
		static int Main(string[] args)
		{
			// A third argument that does not parse as an integer, such as "abc", is treated like
			// missing arguments, and any arguments after the third are ignored.
			if (args.Length < 3 || !int.TryParse(args[2], out var fileId))
			{
				Console.WriteLine("Usage: Host.exe \"<connection string to the GP system database>\" <company database> <payment file id>");
				return 1;
			}

			var connectionString = args[0];
			var dbName = args[1];
			// Copies the system connection string with its initial catalog replaced by the company
			// database name; most jobs below instead get the system string and the database name
			// separately.
			var companyConnectionString = new SqlConnectionStringBuilder(connectionString) { InitialCatalog = dbName }.ToString();
			var company = new CompanyConfiguration { DatabaseName = dbName };
			// The three reports cover the span from one month before today up to today.
			var fromDate = DateTime.Today.AddMonths(-1);

			var deployment = Create<IDeployment>();
			var processor = Create<IPaymentProcessor>();
			var vendors = Create<IVendorManagement>();
			var bankAccounts = Create<IRemoteBankAccount>();
			var reports = Create<IReportHandler>();
			var remoteIds = Create<IRemoteIdManager>();
			var vcards = Create<IVcardHandler>();
			// Stored on the static Connector.VendorManagement before any job runs.
			Connector.VendorManagement = vendors;

			// Each job is wrapped in Run, so a job that throws is reported and the next job in
			// this fixed order still runs.
			Run("CreateResources", () => Answer(deployment.CreateResources(companyConnectionString, out var message), message));
			Run("RebuildRemoteBankAccountsTable, UpdateCheckbooks", () =>
			{
				using (var conx = ConnectionFactory.GetConnection(companyConnectionString))
				using (var command = conx.CreateCommand())
				{
					// Company details are filled in first, and then the same command object is
					// reused for both bank account calls.
					company.GetCompanyDetails(conx, dbName);
					bankAccounts.RebuildRemoteBankAccountsTable(company, command);
					bankAccounts.UpdateCheckbooks(command);
					return "done";
				}
			});
			Run("GenerateMasterFile", () => Answer(vendors.GenerateMasterFile(connectionString, dbName, true, out var message), message));
			Run("SendFile", () => Answer(processor.SendFile(connectionString, dbName, fileId, out var result, out var filePath), $"{result} {filePath}"));
			// Polls at most five times, one second apart, and stops early once the response is
			// finished or the message is anything other than "Running Async"; this loop is not
			// inside Run, so an exception here ends the program.
			for (var attempt = 1; attempt <= 5; attempt++)
			{
				var finished = processor.ProcessResponse(connectionString, dbName, fileId, out var message);
				Console.WriteLine($"ProcessResponse: {Answer(finished, message)}");
				if (finished || message != "Running Async") break;
				Thread.Sleep(1000);
			}
			// Result blocks until the report task completes, and a failure surfaces as an
			// exception that Run catches.
			Run("OutstandingChecksReport", () => reports.OutstandingChecksReportAsync(connectionString, dbName, fromDate, DateTime.Today, CancellationToken.None, 1000).Result);
			Run("UnprocessedNvpMastercardTransactionsReport", () => reports.UnprocessedNvpMastercardTransactionsReportAsync(connectionString, dbName, fromDate, DateTime.Today, CancellationToken.None, 1000).Result);
			Run("VendorPaymentMethod", () => reports.VendorPaymentMethodAsync(connectionString, dbName, fromDate, DateTime.Today, CancellationToken.None, 1000).Result);
			Run("GetRemoteIdList", () => string.Join(", ", remoteIds.GetRemoteIdList(connectionString, dbName)));
			foreach (FileStatus status in Enum.GetValues(typeof(FileStatus)))
			{
				// The query is deferred, so CanDoActionInStatus runs inside Run and its exceptions
				// are caught; Any and Join each enumerate it, so it is called twice per action.
				var allowed = Enum.GetValues(typeof(BatchAction)).Cast<BatchAction>()
					.Select(action => processor.CanDoActionInStatus(action, status, out var withPrompt) ? action + (withPrompt ? " (with prompt)" : "") : null)
					.Where(action => action != null);
				Run($"CanDoActionInStatus {status}", () => allowed.Any() ? string.Join(", ", allowed) : "none");
			}
			Run("CancelCard", () => vcards.CancelCard(connectionString, dbName, 0));
			Run("ProcessPendingStatusChanges", () => Answer(vcards.ProcessPendingStatusChanges(connectionString, company, out var message), message));
			Run("ImportStatusChanges", () =>
			{
				vcards.ImportStatusChanges(connectionString, company, fileId, 0, out var message);
				return message;
			});
			Run("ProcessPendingOperationFiles", () => Answer(vcards.ProcessPendingOperationFiles(connectionString, company, out var message), message));
			Run("ProcessOperationFile", () =>
			{
				// Passes an empty stream.
				vcards.ProcessOperationFile(connectionString, company, new System.IO.MemoryStream(), "none");
				return "done";
			});
			Run("ProcessPendingInvoiceFiles", () => Answer(vcards.ProcessPendingInvoiceFiles(connectionString, company, out var message), message));
			Run("ProcessRetryInvoiceFiles", () => Answer(vcards.ProcessRetryInvoiceFiles(connectionString, company, out var message), message));
			return 0;
		}

		/// <summary>
		/// Creates the connector's class that implements the host interface, as the host does for internal classes.
		/// </summary>
		static T Create<T>()
		{
			// Single throws unless exactly one non-abstract type in the connector assembly is
			// assignable to T.
			var type = typeof(QuanoRenDeployment).Assembly.GetTypes().Single(t => typeof(T).IsAssignableFrom(t) && !t.IsAbstract);
			// Passing true lets a non-public parameterless constructor be used.
			return (T)Activator.CreateInstance(type, true);
		}

		static string Answer(bool succeeded, string message)
		{
			// For example, (true, "") gives "True" and (false, "late") gives "False late".
			return $"{succeeded} {message}".TrimEnd();
		}

		/// <summary>
		/// Runs one job and prints what it returned; a job that throws prints its message, and the run goes on.
		/// </summary>
		static void Run(string job, Func<string> call)
		{
			try
			{
				// The call runs while the line is being built, so a failure prints only the failed
				// line.
				Console.WriteLine($"{job}: {call()}");
			}
			catch (Exception ex)
			{
				Console.WriteLine($"{job} failed: {Utils.GetInnerMessage(ex)}");
			}
		}
	}
}
