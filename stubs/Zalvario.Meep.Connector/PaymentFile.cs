// Stands in for the Meep host's library: the host hands these types to its connectors.
using System;
using System.Data;
using System.Data.SqlClient;

namespace Zalvario.Meep.Connector
{
	/// <summary>
	/// A row of dbo.MEEP_PaymentFile.
	/// </summary>
	public class PaymentFile
	{
		public FileStatus Status { get; set; }
		public string RemoteBatchIdString { get; set; }
		public string PaymentFileName { get; set; }

		public static PaymentFile GetById(SqlConnection conx, int fileId)
		{
			var sql = "select MEEP_FileStatus, MEEP_RemoteBatchIdString, MEEP_PaymentFileName" + Environment.NewLine +
					  "  from dbo.MEEP_PaymentFile" + Environment.NewLine +
					  " where MEEP_PmtFileRcdId = @fileId" + Environment.NewLine;

			using (var cmd = conx.CreateCommand())
			{
				if (conx.State != ConnectionState.Open) conx.Open();
				cmd.CommandText = sql;
				cmd.Parameters.AddWithValue("@fileId", fileId);
				using (var rdr = cmd.ExecuteReader())
				{
					if (!rdr.Read())
						throw new Exception($"Payment file {fileId} does not exist");

					return new PaymentFile
					{
						Status = (FileStatus)Convert.ToInt32(rdr["MEEP_FileStatus"]),
						RemoteBatchIdString = (rdr["MEEP_RemoteBatchIdString"] as string)?.Trim(),
						PaymentFileName = (rdr["MEEP_PaymentFileName"] as string)?.Trim()
					};
				}
			}
		}

		public static void UpdateStatus(SqlConnection conx, int fileId, FileStatus status, string message)
		{
			Update(conx, fileId, status, message, "");
		}

		/// <summary>
		/// Updates the status on a connection of its own; a failure is logged, not thrown.
		/// </summary>
		public static void UpdateStatus(string connectionString, int fileId, FileStatus status, string message)
		{
			try
			{
				using (var conx = ConnectionFactory.GetConnection(connectionString))
				{
					UpdateStatus(conx, fileId, status, message);
				}
			}
			catch (Exception ex)
			{
				new DiagnosticLog
				{
					CreatedUser = CompanyConfiguration.GpUser,
					IncidentOrigin = nameof(UpdateStatus),
					IncidentCode = fileId,
					IncidentText = $"Unable to set the status of payment file {fileId} to {status}: {ex.Message}"
				}.Log();
			}
		}

		/// <summary>
		/// Sets status and message unless the file already has that message.
		/// </summary>
		public static void ConditionallyUpdateStatusMessage(SqlConnection conx, int fileId, FileStatus status, string message)
		{
			Update(conx, fileId, status, message, "   and isnull(MEEP_StatusMessage, '') <> @message" + Environment.NewLine);
		}

		private static void Update(SqlConnection conx, int fileId, FileStatus status, string message, string condition)
		{
			var sql = "update dbo.MEEP_PaymentFile" + Environment.NewLine +
					  "    set MEEP_FileStatus = @status" + Environment.NewLine +
					  "      , MEEP_StatusMessage = @message" + Environment.NewLine +
					  " where MEEP_PmtFileRcdId = @fileId" + Environment.NewLine +
					  condition;

			using (var cmd = conx.CreateCommand())
			{
				if (conx.State != ConnectionState.Open) conx.Open();
				cmd.CommandText = sql;
				cmd.Parameters.AddWithValue("@status", (int)status);
				cmd.Parameters.AddWithValue("@message", message ?? "");
				cmd.Parameters.AddWithValue("@fileId", fileId);
				cmd.ExecuteNonQuery();
			}
		}
	}
}
