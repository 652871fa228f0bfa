/*
 * Builds the detail record for one invoice in an outgoing payment batch from a PaymentDetail,
 * turning its amounts into fixed two-decimal text under their JSON names.
 */
using Newtonsoft.Json;

namespace Zalvario.Meep.Connector.QuanoRen.Mps
{
	class MpsDetail
	{
		[JsonProperty("ERPVendorInvoiceNumber")]
		public string VendorInvoiceNumber { get; set; }

		[JsonProperty("ERPVendorDocNumber")]
		public string VendorDocNumber { get; set; }

		[JsonProperty("ERPPONumber")]
		public string PoNumber { get; set; }

		[JsonProperty("ERPVendorGrossInvoiceAmount")]
		public string VendorGrossInvoiceAmount { get; set; }

		[JsonProperty("ERPVendorInvoiceAmount")]
		public string VendorInvoiceAmount { get; set; }

		[JsonProperty("ERPVendorDiscountAmount")]
		public string VendorDiscountAmount { get; set; }

		[JsonProperty("ERPVendorInvoiceDate")]
		public string VendorInvoiceDate { get; set; }

		[JsonProperty("ERPVendorDueDate")]
		public string VendorDueDate { get; set; }

		[JsonProperty("ERPVendorInvoiceComments")]
		public string VendorInvoiceComments { get; set; }

		[JsonProperty("ERPScheduledInvoiceDate")]
		public System.DateTime ScheduledInvoiceDate { get; set; }
		public MpsDetail(PaymentDetail detail)
		{
			VendorInvoiceNumber = detail.InvoiceNumber;
			VendorDocNumber = detail.VoucherNumber;
			PoNumber = detail.PoNumber;
			// F2 rounds to two decimals using the current culture, so 1234.5 becomes "1234.50", or
			// "1234,50" under a culture that uses a comma as the decimal separator.
			VendorGrossInvoiceAmount = detail.GrossAmount.ToString("F2");
			VendorInvoiceAmount = detail.NetAmount.ToString("F2");
			VendorDiscountAmount = detail.DiscountAmount.ToString("F2");
			VendorInvoiceDate = detail.InvoiceDate;
			VendorDueDate = detail.DueDate;
			VendorInvoiceComments = detail.InvoiceDescription;
			// This is set from the local clock when the object is built, not taken from the
			// detail.
			ScheduledInvoiceDate = System.DateTime.Now;
		}

	}
}
