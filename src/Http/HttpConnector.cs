/*
 * Sends payment batches and batch-status queries to a REST service as JSON POST requests, using
 * the base URL, subscription key and enrollment taken from a Configuration. Each public method
 * first calls ConfigureHttpClient, which parses the base URL into a host URI and a path prefix. It
 * stores the prefix in static state and keeps one static HttpClient for every call.
 * SendPaymentBatch blocks until the response arrives and reports failure as a null result plus an
 * out message. GetBatchResult awaits the send and throws on a non-success status.
 */
using Zalvario.Meep.Connector.QuanoRen.Mps;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace Zalvario.Meep.Connector.QuanoRen.Http
{
	class HttpConnector
	{
		public static string ApiPathPrefix = "";
		private static HttpClient HttpClient { get; set; } = null;

		public static readonly string PostPaymentBatch = "/api/registerPaymentBatch";
		public static readonly string GetBatchStatus = "/api/requestPaymentBatchStatus";

		private static void ConfigureHttpClient(Configuration config)
		{
			// An invalid URL throws here, before the prefix or the client has been changed.
			if (!Utils.ParseUrl(config.BaseUrl, out var restUri, out var apiPathPrefix))
				throw new Exception($"Base URL is invalid ({config.BaseUrl})");

			ApiPathPrefix = apiPathPrefix;

			// The client is reused and rebuilt only when the host changes. On the first call the
			// client is null, so the comparison is unequal and a client is created.
			if (HttpClient?.BaseAddress != restUri)
			{
				HttpClient?.Dispose();
				HttpClient = new HttpClient { BaseAddress = restUri };
			}

			// This is a process-wide setting, so it also applies to every other connection the
			// process opens.
			System.Net.ServicePointManager.SecurityProtocol =
				System.Net.SecurityProtocolType.Tls12 |
				System.Net.SecurityProtocolType.Tls13;
		}

		public static MpsSendBatchResponse SendPaymentBatch(Configuration config, string batch, out string message)
		{
			ConfigureHttpClient(config);

			HttpRequestMessage httpRequest = new HttpRequestMessage(HttpMethod.Post, ApiPathPrefix + PostPaymentBatch);
			httpRequest.Headers.Add("Ocp-Apim-Subscription-Key", config.OcpApimSubscriptionKey);
			httpRequest.Content = new StringContent(batch);
			httpRequest.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");

			// Result blocks the calling thread until the whole response has arrived.
			HttpResponseMessage response = HttpClient.SendAsync(httpRequest).Result;
			if (!response.IsSuccessStatusCode)
			{
				string responseString = response.Content.ReadAsStringAsync().Result;
				MpsSendBatchResponse responseObject;
				try
				{
					responseObject = JsonConvert.DeserializeObject<MpsSendBatchResponse>(responseString);
				}
				catch (JsonException)
				{
					responseObject = null; // The body is not JSON, so the reason phrase is the message.
				}
				// The service's own StatusDescription is preferred. The HTTP reason phrase is used
				// when the body gives none.
				message = responseObject?.StatusDescription ?? response.ReasonPhrase;
				return null;
			}

			// A success code does not settle the outcome: callers still check the returned Status
			// with IsSuccessful, and message stays empty.
			var batchResponse = JsonConvert.DeserializeObject<MpsSendBatchResponse>(response.Content.ReadAsStringAsync().Result);
			message = "";
			return batchResponse;
		}

		public static async Task<string> GetBatchResult(Configuration config, string remoteBatchId)
		{
			ConfigureHttpClient(config);

			HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, ApiPathPrefix + GetBatchStatus);
			request.Headers.Add("Ocp-Apim-Subscription-Key", config.OcpApimSubscriptionKey);

			// The status query pairs the configured enrollment with the batch id that the service
			// assigned.
			MpsGetBatchStatus requestData = new MpsGetBatchStatus()
			{
				EnrollmentGuid = config.EnrollmentGuid,
				PaymentBatchGuid = remoteBatchId
			};

			request.Content = new StringContent(JsonConvert.SerializeObject(requestData));
			request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");

			HttpResponseMessage result = await HttpClient.SendAsync(request).ConfigureAwait(false);
			if (!result.IsSuccessStatusCode)
				throw new Exception(result.ReasonPhrase);

			// The raw response text is returned, and parsing is left to the caller.
			return result.Content.ReadAsStringAsync().Result;
		}
	}
}
