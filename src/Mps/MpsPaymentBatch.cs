/*
 * Defines the JSON envelope of a payment batch: its creation date, ids, enrollment, call type and
 * payments.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Zalvario.Meep.Connector.QuanoRen.Mps
{
	class MpsPaymentBatch
	{
		[JsonProperty("@CreateDate")]
		public DateTime CreateDate { get; set; }

		[JsonProperty("ERPPaymentBatchID")]
		public string PaymentBatchId { get; set; }

		[JsonProperty("ERPPaymentBatchGUID")]
		public string PaymentBatchGuid { get; set; }

		[JsonProperty("MIDEnrollmentGUID")]
		public string EnrollmentGuid { get; set; }

		[JsonProperty("ERPCallType")]
		public string CallType { get; set; }

		/// <summary>
		/// The list is get-only and created up front, so callers add payments rather than assign a
		/// list.
		/// </summary>
		[JsonProperty("Payments")]
		public List<MpsPayment> Payments { get; } = new List<MpsPayment>();
	}
}
