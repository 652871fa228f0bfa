using System.IO;
using System.IO.Compression;


/// <summary>
/// Definition of virtual card handler implementation for PS interface.
/// </summary>
namespace Zalvario.Meep.Connector.QuanoRen
{
	/// <summary>
	/// No virtual card work is done here. Every operation reports success with an empty message,
	/// except CancelCard.
	/// </summary>
	class VcardHandler : IVcardHandler
	{
		/// <summary>
		/// Cancel transaction -- no vcard.
		/// </summary>
		/// <param name="connectionString"></param>
		/// <param name="dbName"></param>
		public string CancelCard(string connectionString, string dbName, int pmtRcdId)
		{
			// Always returns this refusal, whatever the payment id.
			return "Unable to cancel this payment";
		}

		/// <summary>
		/// Process any changes to vcards that are pending remote updates.
		/// </summary>
		public bool ProcessPendingStatusChanges(string connectionString, CompanyConfiguration company, out string message)
		{
			message = "";
			// there is no pending change
			return true;
		}

		/// <summary>
		/// Only clears the message and reads no status changes.
		/// </summary>
		public void ImportStatusChanges(string connectionString, CompanyConfiguration company, int fileId, int bankId, out string message)
		{
			message = "";
		}

		/// <summary>
		/// Process pending operation files.
		/// </summary>
		public bool ProcessPendingOperationFiles(string connectionString, CompanyConfiguration company, out string message)
		{
			// no files for vcards in PS
			// Nothing to do. No errors.
			message = "";
			return true;
		}

		/// <summary>
		/// Process retrive operation file.
		/// </summary>
		public void ProcessOperationFile(string connectionString, CompanyConfiguration company, Stream stream, string fileName)
		{
		}


		/// <summary>
		/// Process invoice files ready to be sent.
		/// </summary>
		public bool ProcessPendingInvoiceFiles(string connectionString, CompanyConfiguration company, out string message)
		{
			// Nothing to do. No errors.
			message = "";
			return true;
		}

		/// <summary>
		/// Resend previously sent files to the card provider.
		/// </summary>
		public bool ProcessRetryInvoiceFiles(string connectionString, CompanyConfiguration company, out string message)
		{
			// Nothing to do. No errors.
			message = "";
			return true;
		}

	}
}
