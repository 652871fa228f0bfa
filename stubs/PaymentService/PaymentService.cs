// Replaces the Zalvario Payment Services API that the connector's HttpConnector calls: it registers
// payment batches, keeps them in memory and answers their status as processed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Zalvario.PaymentServices
{
	public class PaymentService : IDisposable
	{
		private readonly HttpListener _listener = new HttpListener();
		private readonly Dictionary<string, KeptBatch> _batches = new Dictionary<string, KeptBatch>();

		private class KeptBatch
		{
			public JObject Batch;
			public int Number;
			public DateTime Registered;
		}

		public PaymentService(string prefix)
		{
			_listener.Prefixes.Add(prefix);
		}

		public static void Main(string[] args)
		{
			var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/";
			using (var service = new PaymentService(prefix))
			{
				service.Start();
				Console.WriteLine($"Payment service replacement serving on {prefix}; stop it with Ctrl+C.");
				Thread.Sleep(Timeout.Infinite);
			}
		}

		public void Start()
		{
			_listener.Start();
			new Thread(Serve) { IsBackground = true }.Start();
		}

		public void Dispose()
		{
			_listener.Close();
		}

		/// <summary>
		/// The batch registered under this GUID and enrollment, or null.
		/// </summary>
		public JObject FindBatch(string batchGuid, string enrollmentGuid)
		{
			return Find(batchGuid, enrollmentGuid)?.Batch;
		}

		private KeptBatch Find(string batchGuid, string enrollmentGuid)
		{
			lock (_batches)
				return _batches.TryGetValue(batchGuid + "|" + enrollmentGuid, out var kept) ? kept : null;
		}

		private void Serve()
		{
			while (_listener.IsListening)
			{
				HttpListenerContext context;
				try
				{
					context = _listener.GetContext();
				}
				catch (Exception)
				{
					return; // stopped
				}

				using (var response = context.Response)
				{
					var answer = Answer(context.Request, out var statusCode);
					var bytes = Encoding.UTF8.GetBytes(answer.ToString(Formatting.None));
					response.StatusCode = statusCode;
					response.ContentType = "application/json";
					response.OutputStream.Write(bytes, 0, bytes.Length);
				}
			}
		}

		private JObject Answer(HttpListenerRequest request, out int statusCode)
		{
			var path = request.Url.AbsolutePath;
			var register = path.EndsWith("/api/registerPaymentBatch");
			if (request.HttpMethod != "POST" || (!register && !path.EndsWith("/api/requestPaymentBatchStatus")))
			{
				statusCode = 404;
				return Error($"No such resource: {request.HttpMethod} {path}");
			}

			if (string.IsNullOrWhiteSpace(request.Headers["Ocp-Apim-Subscription-Key"]))
			{
				statusCode = 401;
				return Error("Access denied due to missing subscription key.");
			}

			JObject body;
			try
			{
				using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
					body = JObject.Parse(reader.ReadToEnd());
			}
			catch (JsonException ex)
			{
				statusCode = 400;
				return Error($"The request is not JSON: {ex.Message}");
			}

			statusCode = 200;
			return register ? Register(body, ref statusCode) : Status(body);
		}

		private JObject Register(JObject batch, ref int statusCode)
		{
			var batchGuid = (string)batch["ERPPaymentBatchGUID"];
			var payments = batch["Payments"] as JArray;
			if (string.IsNullOrWhiteSpace(batchGuid) || payments == null || payments.Count == 0)
			{
				statusCode = 400;
				return Error(string.IsNullOrWhiteSpace(batchGuid) ? "ERPPaymentBatchGUID is required." : $"Payment batch {batchGuid} has no payments.");
			}

			int number;
			lock (_batches)
			{
				number = _batches.Count + 1;
				_batches[batchGuid + "|" + (string)batch["MIDEnrollmentGUID"]] = new KeptBatch { Batch = batch, Number = number, Registered = DateTime.Today };
			}

			return new JObject
			{
				["status"] = "Successful",
				["statusDescription"] = $"Payment batch {batchGuid} registered with {payments.Count} payments.",
				["midBatchId"] = number.ToString()
			};
		}

		private JObject Status(JObject request)
		{
			var batchGuid = (string)request["ERPPaymentBatchGUID"];
			var kept = Find(batchGuid, (string)request["MIDEnrollmentGUID"]);
			if (kept == null)
				return Error($"Could not find payment batch {batchGuid}");

			var payments = kept.Batch["Payments"].Select((payment, index) => new JObject
			{
				["erpPaymentID"] = payment["ERPPaymentID"],
				["rpsPaymentDate"] = kept.Registered,
				["rpsPaymentID"] = $"{kept.Number}-{index + 1}",
				["rpsPaymentMethod"] = "TestPayment",
				["invoices"] = new JArray((payment["Invoices"] ?? new JArray()).Select(invoice => new JObject
				{
					["erpVendorInvoiceNumber"] = invoice["ERPVendorInvoiceNumber"],
					["erpVendorDocNumber"] = invoice["ERPVendorDocNumber"],
					["rpsVendorInvoiceGUID"] = Guid.NewGuid().ToString()
				}))
			});

			return new JObject
			{
				["erpPaymentBatchGuid"] = batchGuid,
				["midEnrollmentGUID"] = request["MIDEnrollmentGUID"],
				["status"] = "Processed",
				["midid"] = kept.Number.ToString(),
				["rpsPaymentBatchID"] = kept.Number.ToString(),
				["statusDescription"] = $"Payment batch {batchGuid} processed.",
				["rpsStatus"] = "Processed",
				["payments"] = new JArray(payments)
			};
		}

		private static JObject Error(string description)
		{
			return new JObject { ["status"] = "Error", ["statusDescription"] = description };
		}
	}
}
