/*
 * Runs the stub PaymentService on a free loopback port and sends batches to it through
 * HttpConnector. The tests then read back what the service kept or answered. xUnit builds a new
 * instance of the class for each test, so each test gets its own port, service and Configuration.
 * Dispose closes the listener afterwards. BuildBatch is shared with PaymentRuleTests as the valid
 * batch to break. The last three tests cover a missing subscription key, a non-JSON gateway answer
 * and a base URL that is not a URL.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Xunit;
using Zalvario.Meep.Connector.QuanoRen.Http;
using Zalvario.Meep.Connector.QuanoRen.Mps;
using Zalvario.PaymentServices;

namespace Zalvario.Meep.Connector.QuanoRen.Tests
{
	/// <summary>
	/// Sending a file and processing its response, against the payment service replacement.
	/// </summary>
	public class PaymentServiceTests : IDisposable
	{
		private readonly PaymentService _service;
		private readonly Configuration _config;

		public PaymentServiceTests()
		{
			var prefix = FreePrefix();
			_service = new PaymentService(prefix);
			_service.Start();
			// The subscription key is not blank, so the service's 401 check passes. The enrollment
			// GUID is half of the key the service keeps a batch under. CallType carries a trailing
			// space, and SendFilePostsTheBatch expects the posted ERPCallType to be "Payment"
			// without it.
			_config = new Configuration { BaseUrl = prefix, EnrollmentGuid = "E1F0C2D4-0000-4000-8000-000000000001", OcpApimSubscriptionKey = "test-key", CallType = "Payment " };
		}

		private static string FreePrefix()
		{
			// Port 0 asks the OS for a free port. The TcpListener is stopped at once so that
			// HttpListener can bind that port.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return $"http://127.0.0.1:{port}/";
		}

		public void Dispose()
		{
			_service.Dispose();
		}

		/// <summary>
		/// A batch as Batch.Get builds one: two payments to two vendors, each with its applied documents.
		/// </summary>
		internal static Batch BuildBatch(Configuration config)
		{
			// A new upper-case GUID as RemoteBatchId keeps each test's batch apart. The service
			// stores it as ERPPaymentBatchGUID, and FindBatch and GetBatchResult look it up by it.
			var batch = new Batch
			{
				DbName = "TWO",
				EnrollmentGuid = config.EnrollmentGuid,
				CallType = config.CallType,
				PmtFileRcdId = 7,
				GpBatchId = "PAYABLES 01",
				RemoteBatchId = Guid.NewGuid().ToString().ToUpper(),
				LocationId = "MAIN",
				CheckbookId = "FIRST BANK",
				RemoteId = "*",
				RemoteBankAccount = "-1",
				CurrencyIsoCode = "USD"
			};
			// There are two payments: ACETRAVE0001 for 1250.5 over two invoices, and ADVANCED0001
			// for 99 over one.
			batch.Payments = new List<Payment>
			{
				BuildPayment(batch, "ACETRAVE0001", "PMT-1", 1250.5m, "INV-100", "INV-101"),
				BuildPayment(batch, "ADVANCED0001", "PMT-2", 99m, "INV-200")
			};
			return batch;
		}

		private static Payment BuildPayment(Batch batch, string vendorId, string paymentId, decimal amount, params string[] invoices)
		{
			// Each detail gets the amount divided by the invoice count, so the details sum to the
			// payment. For example, 1250.5 / 2 = 625.25 for each of INV-100 and INV-101, and 99 /
			// 1 = 99 for INV-200.
			return new Payment
			{
				Batch = batch,
				VendorId = vendorId,
				VendorName = vendorId + " Inc.",
				CheckName = vendorId + " Inc.",
				CorpAddressLine1 = "1 Main Street",
				CorpAddressCity = "Fargo",
				CorpAddressState = "ND",
				CorpAddressPostalCode = "58102",
				RemitAddressId = "REMIT",
				RemitAddressLine1 = "PO Box " + vendorId,
				RemitAddressCity = "Fargo",
				RemitAddressState = "ND",
				RemitAddressPostalCode = "58103",
				RemitCountryCode = "US",
				ExternalId = paymentId,
				Number = paymentId,
				Date = "2026-12-10",
				Amount = amount,
				PaymentDetails = invoices.Select(invoice => new PaymentDetail { InvoiceNumber = invoice, VoucherNumber = "V" + invoice, NetAmount = amount / invoices.Length, GrossAmount = amount / invoices.Length, InvoiceDate = "2026-11-01", DueDate = "2026-12-01" }).ToList()
			};
		}

		/// <summary>
		/// Each step asserts with the step's own messages, so a failure shows why validation,
		/// serialization or the post went wrong.
		/// </summary>
		private Batch SendBatch()
		{
			var batch = BuildBatch(_config);
			var messages = new List<string>();
			Assert.True(batch.Validate(messages), string.Join("\n", messages));
			Assert.True(batch.Serialize(out var json, out var message), message);

			var response = HttpConnector.SendPaymentBatch(_config, json, out message);

			Assert.Equal("", message);
			Assert.True(response.IsSuccessful(out message), message);
			return batch;
		}

		[Fact]
		public void SendFilePostsTheBatch()
		{
			var batch = SendBatch();

			var kept = _service.FindBatch(batch.RemoteBatchId, _config.EnrollmentGuid);
			Assert.Equal("Payment", (string)kept["ERPCallType"]);
			// Amounts must arrive with two decimals: 1250.5 posts as "1250.50" and 99 as "99.00".
			// "FIRST BANK", "*" and "-1" are the batch's CheckbookId, RemoteId and
			// RemoteBankAccount.
			Assert.Equal(new[] { "PMT-1|1250.50|PO Box ACETRAVE0001|INV-100 INV-101|FIRST BANK|*|-1", "PMT-2|99.00|PO Box ADVANCED0001|INV-200|FIRST BANK|*|-1" },
				kept["Payments"].Select(p => $"{p["ERPPaymentID"]}|{p["ERPPaymentAmount"]}|{p["ERPVendorAddress1"]}|{string.Join(" ", p["Invoices"].Select(i => (string)i["ERPVendorInvoiceNumber"]))}|{p["ERPCompanyBankID"]}|{p["ERPRemoteEntityID"]}|{p["ERPCompanyBranchID"]}"));
		}

		[Fact]
		public async Task ProcessResponseReadsTheBatchStatus()
		{
			var batch = SendBatch();

			// The stub answers every batch it keeps as Processed. It gives one entry per posted
			// payment, in posted order, with its invoices: two for PMT-1 and one for PMT-2.
			var response = JsonConvert.DeserializeObject<MpsBatchStatusResponse>(await HttpConnector.GetBatchResult(_config, batch.RemoteBatchId));

			Assert.Equal("Processed", response.RemoteStatus.ToString());
			Assert.Equal(new[] { "PMT-1", "PMT-2" }, response.Payments.Select(p => p.ErpPaymentId));
			Assert.Equal(new[] { 2, 1 }, response.Payments.Select(p => p.Invoices.Count));
		}

		[Fact]
		public async Task BatchTheServiceDoesNotKeepIsNotFound()
		{
			// No batch was registered under this new GUID. The stub therefore answers "Could not
			// find payment batch …" with status 200, which RemoteStatus reads as NotFound.
			var response = JsonConvert.DeserializeObject<MpsBatchStatusResponse>(await HttpConnector.GetBatchResult(_config, Guid.NewGuid().ToString()));

			Assert.Equal("NotFound", response.RemoteStatus.ToString());
		}

		[Fact]
		public void SendWithoutSubscriptionKeyAnswersTheServiceMessage()
		{
			// The batch is serialized before the key is blanked, so only the header is missing.
			// The stub then answers 401 with this description, which the connector must pass on
			// while returning null.
			Assert.True(BuildBatch(_config).Serialize(out var json, out _));
			_config.OcpApimSubscriptionKey = "";

			Assert.Null(HttpConnector.SendPaymentBatch(_config, json, out var message));
			Assert.Equal("Access denied due to missing subscription key.", message);
		}

		[Fact]
		public void SendAnsweredWithoutJsonGivesTheReasonPhrase()
		{
			// A second listener on another free port plays a gateway that answers the one request
			// with 502 and an HTML body. The stub service still runs but is not called. With no
			// JSON to read, the message must be the reason phrase for 502, "Bad Gateway".
			using (var gateway = new HttpListener())
			{
				_config.BaseUrl = FreePrefix();
				gateway.Prefixes.Add(_config.BaseUrl);
				gateway.Start();
				Task.Run(() =>
				{
					using (var response = gateway.GetContext().Response)
					{
						var body = Encoding.UTF8.GetBytes("<html><body>Bad Gateway</body></html>");
						response.StatusCode = 502;
						response.OutputStream.Write(body, 0, body.Length);
					}
				});

				Assert.Null(HttpConnector.SendPaymentBatch(_config, "{}", out var message));
				Assert.Equal("Bad Gateway", message);
			}
		}

		[Fact]
		public void BaseUrlThatIsNotUrlThrows()
		{
			// The value has no scheme, so it is not an absolute URL.
			_config.BaseUrl = "payments.example";

			// Assert.Throws<Exception> matches only that exact type, not a subclass of it.
			var exception = Assert.Throws<Exception>(() => HttpConnector.SendPaymentBatch(_config, "{}", out _));
			Assert.Equal("Base URL is invalid (payments.example)", exception.Message);
		}
	}
}
