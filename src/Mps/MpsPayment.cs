/*
 * Converts a Payment into the JSON record the payment service expects, with every property renamed
 * through JsonProperty. The constructor copies fields straight across and turns each payment
 * detail into an MpsDetail under the Invoices key. CompanyBankID, RemoteEntityID and
 * CompanyBranchID are not filled by the constructor and stay null unless set afterwards.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Zalvario.Meep.Connector.QuanoRen.Mps
{
	class MpsPayment
	{
		public MpsPayment(Payment payment)
		{
			PaymentID = payment.ExternalId;
			PaymentNumber = payment.Number;
			// The amount is sent as fixed two-decimal text, so 12.5 becomes "12.50".
			PaymentAmount = payment.Amount.ToString("F2");
			PaymentCurrency = payment.Currency;
			// Settlement uses the payment currency itself, so no currency conversion is expressed.
			SettlementCurrency = payment.Currency;
			VendorID = payment.VendorId;
			AdditionalVendorID = payment.AdditionalVendorId;
			VendorName = payment.VendorName;
			VendorName2 = payment.CheckName;
			VendorAddressCode = payment.RemitAddressId;
			// Set to an empty string so the field is sent as "" instead of null.
			VendorAddressCodeDesc = "";
			CustomerVendorAccountNo = payment.VendorAccount;
			// Both address-code fields carry the same remit address id.
			VendorRemiteAddressCode = payment.RemitAddressId;
			VendorAddress1 = payment.RemitAddressLine1;
			VendorAddress2 = payment.RemitAddressLine2;
			VendorAddress3 = payment.RemitAddressLine3;
			VendorCity = payment.RemitAddressCity;
			VendorStateProvince = payment.RemitAddressState;
			VendorZipPostalCode = payment.RemitAddressPostalCode;
			VendorCountryISOCode = payment.RemitCountryCode;

			// One MpsDetail is added per detail, in the same order. A null PaymentDetails
			// collection throws here.
			foreach (PaymentDetail detail in payment.PaymentDetails)
			{
				Details.Add(new MpsDetail(detail));
			}
		}

		[JsonProperty("ERPPaymentID")]
		public string PaymentID { get; set; }

		[JsonProperty("ERPCompanyBankID")]
		public string CompanyBankID { get; set; }

		[JsonProperty("ERPRemoteEntityID")]
		public string RemoteEntityID { get; set; }

		[JsonProperty("ERPPaymentNumber")]
		public string PaymentNumber { get; set; }

		[JsonProperty("ERPPaymentAmount")]
		public string PaymentAmount { get; set; }

		[JsonProperty("ERPPaymentCurrency")]
		public string PaymentCurrency { get; set; }

		[JsonProperty("ERPSettlementCurrency")]
		public string SettlementCurrency { get; set; }

		[JsonProperty("ERPVendorID")]
		public string VendorID { get; set; }

		[JsonProperty("ERPAdditionalVendorID")]
		public string AdditionalVendorID { get; set; }

		[JsonProperty("ERPVendorName")]
		public string VendorName { get; set; }

		[JsonProperty("ERPVendorName2")]
		public string VendorName2 { get; set; }

		[JsonProperty("ERPCompanyBranchID")]
		public string CompanyBranchID { get; set; }

		[JsonProperty("ERPVendorAddressCode")]
		public string VendorAddressCode { get; set; }

		[JsonProperty("ERPVendorAddressCodeDesc")]
		public string VendorAddressCodeDesc { get; set; }

		[JsonProperty("ERPCustomerVendorAccountNo")]
		public string CustomerVendorAccountNo { get; set; }

		[JsonProperty("ERPVendorRemiteAddressCode")]
		public string VendorRemiteAddressCode { get; set; }

		[JsonProperty("ERPVendorAddress1")]
		public string VendorAddress1 { get; set; }

		[JsonProperty("ERPVendorAddress2")]
		public string VendorAddress2 { get; set; }

		[JsonProperty("ERPVendorAddress3")]
		public string VendorAddress3 { get; set; }

		[JsonProperty("ERPVendorCity")]
		public string VendorCity { get; set; }

		[JsonProperty("ERPVendorStateProvince")]
		public string VendorStateProvince { get; set; }

		[JsonProperty("ERPVendorZipPostalCode")]
		public string VendorZipPostalCode { get; set; }

		[JsonProperty("ERPVendorCountryISOCode")]
		public string VendorCountryISOCode { get; set; }

		/// <summary>
		/// The list is get-only and created with the object, so it is never null and is filled by
		/// appending.
		/// </summary>
		[JsonProperty("Invoices")]
		public List<MpsDetail> Details { get; } = new List<MpsDetail>();
	}
}
