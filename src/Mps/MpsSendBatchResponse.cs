/*
 * Reads the reply to a batch submission. IsSuccessful is true only when Status is exactly
 * "Successful", and it always returns StatusDescription as the message.
 */
using Newtonsoft.Json;

namespace Zalvario.Meep.Connector.QuanoRen.Mps
{
	class MpsSendBatchResponse
	{
		[JsonProperty("status")]
		public string Status { get; set; }

		[JsonProperty("statusDescription")]
		public string StatusDescription { get; set; }

		[JsonProperty("midBatchId")]
		public string MidBatchId { get; set; }

		public bool IsSuccessful(out string message)
		{
			message = StatusDescription;
			return Status == "Successful";
		}
	}
}
