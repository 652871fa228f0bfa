/*
 * Checks the rules that sending a file and processing its response rest on. Batch.Validate must
 * name a bad payment's vendor and fault. MpsBatchStatusResponse must turn status, description and
 * rpsStatus into RemoteStatus and StatusMessage.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;
using Zalvario.Meep.Connector.QuanoRen.Mps;

namespace Zalvario.Meep.Connector.QuanoRen.Tests
{
	/// <summary>
	/// The rules that sending a file and processing its response rest on.
	/// </summary>
	public class PaymentRuleTests
	{
		[Theory]
		[InlineData("check name", "Vendor ACETRAVE0001: Check name is missing")]
		[InlineData("remit-to line 1", "Vendor ACETRAVE0001: remit-to address Line 1 is missing")]
		[InlineData("negative amount", "Vendor ACETRAVE0001: Negative payments cannot be processed")]
		[InlineData("no documents", "Vendor ACETRAVE0001: there must be at least one applied document")]
		public void ValidateNamesWhatIsWrong(string fault, string expected)
		{
			// This starts from the valid batch that PaymentServiceTests builds and breaks one
			// field of the first payment, vendor ACETRAVE0001. Each case therefore expects exactly
			// one message, naming that vendor.
			var batch = PaymentServiceTests.BuildBatch(new Configuration());
			var payment = batch.Payments.First();
			if (fault == "check name") payment.CheckName = "";
			// A line of only whitespace must count as missing, like the empty check name above.
			if (fault == "remit-to line 1") payment.RemitAddressLine1 = " ";
			if (fault == "negative amount") payment.Amount = -1;
			if (fault == "no documents") payment.PaymentDetails = new List<PaymentDetail>();
			var messages = new List<string>();

			Assert.False(batch.Validate(messages));
			Assert.Equal(new[] { expected }, messages);
		}

		/// <summary>
		/// In this table, the description "Could not find payment batch" gives NotFound; that is
		/// the text the stub service returns for a batch it does not keep. Status "Error" gives
		/// ValidationIssue when rpsStatus is ValidationError, and Error otherwise. A status outside
		/// the known ones, such as "Paused", also gives Error.
		/// </summary>
		[Theory]
		[InlineData("Error", "Could not find payment batch 42", null, "NotFound")]
		[InlineData("Error", "Error", "ValidationError", "ValidationIssue")]
		[InlineData("Error", "Bank account closed", "Rejected", "Error")]
		[InlineData("Error", null, "Rejected", "Error")]
		[InlineData("InProcess", "Working", null, "InProcess")]
		[InlineData("ValidationIssue", "Bad vendor", null, "ValidationIssue")]
		[InlineData("Paused", "Unknown", null, "Error")]
		public void RemoteStatusFollowsStatus(string status, string description, string rpsStatus, string expected)
		{
			var response = new MpsBatchStatusResponse { Status = status, StatusDescription = description, RpsStatus = rpsStatus };

			Assert.Equal(expected, response.RemoteStatus.ToString());
		}

		/// <summary>
		/// StatusMessage takes the description unless it is empty or just "Error". In those cases
		/// it falls back to RpsStatus, as the first two rows show.
		/// </summary>
		[Theory]
		[InlineData("", "Rejected", "Rejected")]
		[InlineData("Error", "Rejected", "Rejected")]
		[InlineData("Bank account closed", "Rejected", "Bank account closed")]
		public void StatusMessagePrefersTheDescription(string description, string rpsStatus, string expected)
		{
			var response = new MpsBatchStatusResponse { StatusDescription = description, RpsStatus = rpsStatus };

			Assert.Equal(expected, response.StatusMessage);
		}
	}
}
