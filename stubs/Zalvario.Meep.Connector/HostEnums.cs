// Stands in for the Meep host's library: the host hands these types to its connectors.
namespace Zalvario.Meep.Connector
{
	public enum FileStatus
	{
		Received,
		Processing,
		SubmissionErrors,
		Successful,
		RemoteError,
		Completed,
		Voided,
		NoResponse
	}

	public enum BatchAction
	{
		Abandon,
		Release,
		Expire,
		Void
	}

	public enum FundingType
	{
		Individual,
		Bulk
	}

	public enum PaymentMethod
	{
		DontSend
	}
}
