/*
 * Holds one payment's status as returned by the service: its remote date, id and method, plus a
 * status for each invoice.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Zalvario.Meep.Connector.QuanoRen.Mps
{
	class MpsPaymentStatusResponse
	{
		[JsonProperty("erpPaymentID")]
		public string ErpPaymentId { get; set; }

		/// <summary>
		/// The date is nullable, so a missing or null date stays null.
		/// </summary>
		[JsonProperty("rpsPaymentDate")]
		public DateTime? RpsPaymentDate { get; set; }

		[JsonProperty("rpsPaymentID")]
		public string RpsPaymentId { get; set; }

		[JsonProperty("rpsPaymentMethod")]
		public string RpsPaymentMethod { get; set; }

		/// <summary>
		/// Every value of RpsPaymentMethod, including TestPayment and null, maps to
		/// PaymentMethod.DontSend.
		/// </summary>
		public PaymentMethod MeepPaymentMethod
		{
			get
			{
				switch (RpsPaymentMethod)
				{
					case "TestPayment": return PaymentMethod.DontSend;
					default: return PaymentMethod.DontSend;
				}
			}
		}

		[JsonProperty("invoices")]
		public List<MpsInvoiceStatusResponse> Invoices { get; } = new List<MpsInvoiceStatusResponse>();
	}
}
