/*
 * Lists the states a remote payment batch can report.
 */
namespace Zalvario.Meep.Connector.QuanoRen
{
	enum RemoteBatchStatus
	{
		/// <summary>
		/// The numbering starts at one, so the default value 0 matches no named state.
		/// </summary>
		InProcess = 1,
		Processed = 2,
		Error = 3,
		ValidationIssue = 4,
		NotFound = 5
	}
}
