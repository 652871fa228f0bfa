/*
 * Defines the JSON body of a status request, naming one batch and one enrollment.
 */
using Newtonsoft.Json;

namespace Zalvario.Meep.Connector.QuanoRen.Mps
{
	class MpsGetBatchStatus
	{ 
		[JsonProperty("ERPPaymentBatchGUID")]
		public string PaymentBatchGuid { get; set; }
		
		[JsonProperty("MIDEnrollmentGUID")]
		public string EnrollmentGuid { get; set; }
	}
}
