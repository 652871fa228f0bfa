/*
 * Maps a JSON batch status reply and reduces it to a RemoteBatchStatus and a display message.
 * PaymentProcessor reads RemoteStatus to choose how to update the payment file, and it stores
 * StatusMessage as the text of a remote error.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Zalvario.Meep.Connector.QuanoRen.Mps
{
	internal class MpsBatchStatusResponse
	{
		[JsonProperty("erpPaymentBatchGuid")]
		public string ErpPaymentBatchGuid { get; set; }

		[JsonProperty("midEnrollmentGUID")]
		public string MidEnrollmentGuid { get; set; }

		[JsonProperty("status")]
		public string Status { get; set; }

		[JsonProperty("midid")]
		public string MidId { get; set; }

		[JsonProperty("rpsPaymentBatchID")]
		public string RpsPaymentBatchId { get; set; }

		[JsonProperty("statusDescription")]
		public string StatusDescription { get; set; }

		[JsonProperty("rpsStatus")]
		public string RpsStatus { get; set; }

		/// <summary>
		/// This property has no setter, so Json.NET adds entries to the preset list, and the list
		/// stays empty rather than null when the key is absent.
		/// </summary>
		[JsonProperty("payments")]
		public List<MpsPaymentStatusResponse> Payments { get; } = new List<MpsPaymentStatusResponse>();

		public RemoteBatchStatus RemoteStatus
		{
			get
			{
				switch (Status)
				{
					case "Error":
						// An Error status whose description starts with this text, such as "Could
						// not find payment batch 42", counts as NotFound; the null check keeps
						// StartsWith from throwing.
						if (StatusDescription != null && StatusDescription.StartsWith("Could not find payment batch")) return RemoteBatchStatus.NotFound;
						if (RpsStatus == "ValidationError") return RemoteBatchStatus.ValidationIssue;
						return RemoteBatchStatus.Error;
					case "InProcess":
						return RemoteBatchStatus.InProcess;
					case "Processed":
						return RemoteBatchStatus.Processed;
					case "ValidationIssue":
						return RemoteBatchStatus.ValidationIssue;
					// Any other value, including a null status, falls to Error.
					default: return RemoteBatchStatus.Error;
				}
			}
		}

		public string StatusMessage
		{
			get
			{
				// A blank description gives RpsStatus, which may itself be null, and a bare
				// "Error" description is replaced by a non-blank RpsStatus.
				if (string.IsNullOrWhiteSpace(StatusDescription)) return RpsStatus;
				else
				if (StatusDescription == "Error" && !string.IsNullOrWhiteSpace(RpsStatus))	return RpsStatus;
				else return StatusDescription;
			}
		}
	}
}
