/*
 * Holds the invoice and document numbers returned in a status reply, paired with the remote
 * invoice GUID.
 */
using Newtonsoft.Json;

namespace Zalvario.Meep.Connector.QuanoRen.Mps
{
	internal class MpsInvoiceStatusResponse
	{
		[JsonProperty("erpVendorInvoiceNumber")]
		public string ErpVendorInvoiceNumber { get; set; }

		[JsonProperty("erpVendorDocNumber")]
		public string ErpVendorDocNumber { get; set; }

		[JsonProperty("rpsVendorInvoiceGUID")]
		public string RpsVendorInvoiceGuid { get; set; }
	}
}
