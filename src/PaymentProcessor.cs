using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Zalvario.Meep.Connector.QuanoRen.Http;
using Zalvario.Meep.Connector.QuanoRen.Mps;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Zalvario.Meep.Connector.QuanoRen
{
	class PaymentProcessor : IPaymentProcessor
	{
		private Task<string> _batchStatusResponseTask;
		private const string ProcessPaymentResponseFile = "Process Zalvario Payment Services Payment Response File";
		private const string RunningAsync = "Running Async";

		/// <summary>
		/// Becomes true once the service has accepted the batch. After that, a failure must not
		/// mark the file SubmissionErrors, because the batch already exists remotely.
		/// </summary>
		public bool SendFile(string connectionString, string dbName, int fileId, out string result, out string filePath)
		{
			bool responseExpected = false;
			var connBuilder = new SqlConnectionStringBuilder(connectionString);
			// Kept before the catalog is replaced, because Batch.Get also takes the catalog that
			// the caller's connection string named.
			var initialCatalog = connBuilder.InitialCatalog;
			connBuilder.InitialCatalog = dbName; // Since the connection was named after the GP sysdb, it will not have a reference to our db unless changed here
			connBuilder.MultipleActiveResultSets = true; // Allow multiple open queries simultaneously in the same connection.
			connectionString = connBuilder.ToString();
			try
			{
				var config = new Configuration();
				if (!config.GetAndValidateConfiguration(connectionString, dbName, out var message))
					throw new Exception(message);

				using (var conx = ConnectionFactory.GetConnection(connectionString))
				{
					conx.Open();
					var batch = Batch.Get(conx, fileId, dbName, initialCatalog, config);
					if (!batch.Payments.Any())
						throw new Exception("There are no payments to process");

					var validationMessages = new List<string>();
					if (!batch.Validate(validationMessages))
						throw new Exception(string.Join("\n", validationMessages));

					// The name is <batch>-<db>-<yyyyMMddHHmmss>-<fileId>.json in local time, e.g.
					// ending "-42.json" for file id 42. Two sends of the same file id within one
					// second give the same name.
					var paymentFileName = $"{Utils.ToFileName(batch.GpBatchId)}-{Utils.ToFileName(dbName)}-{DateTime.Now:yyyyMMddHHmmss}-{fileId}.json";
					var outputPath = config.Company.OutPathPaymentFile;
					Directory.CreateDirectory(outputPath);
					filePath = Path.Combine(outputPath, paymentFileName);

					using (var memoryStream = new MemoryStream())
					{
						if (!batch.Serialize(out var json, out message))
							throw new Exception(message);

						var jsonBytes = Encoding.UTF8.GetBytes(json);
						memoryStream.Write(jsonBytes, 0, jsonBytes.Length);
						memoryStream.Position = 0;

						// Written before the upload, so the sent JSON is on disk even when the
						// upload fails. FileMode.Create overwrites a file of the same name.
						using (var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write))
						{
							memoryStream.WriteTo(fileStream);
						}

						memoryStream.Position = 0; // resetting so we can read it from the beginning again.

						var batchResponse = HttpConnector.SendPaymentBatch(config, json, out message);
						if (batchResponse == null || !batchResponse.IsSuccessful(out message))
							throw new Exception(message);

						responseExpected = true;
						batch.ProcessUploadResponse(conx, paymentFileName, outputPath);
						result = "";

						return true;
					}
				}
			}
			catch (Exception ex)
			{
				// Uses the connection string rather than conx, which is disposed by now or may
				// never have opened. The status keeps the outer message, while result gets
				// Utils.GetInnerMessage.
				if (!responseExpected)
					PaymentFile.UpdateStatus(connectionString, fileId, FileStatus.SubmissionErrors, ex.Message);
				result = Utils.GetInnerMessage(ex);
				filePath = "";
				return false;
			}
		}

		/// <summary>
		/// Meant to be called repeatedly. Returns true only once the response has been fully
		/// handled. Returns false with RunningAsync while a status request is in flight, and false
		/// with an empty message when there is nothing to poll or the batch is still pending
		/// remotely.
		/// </summary>
		public bool ProcessResponse(string connectionString, string dbName, int fileId, out string errorMessage)
		{
			try
			{
				errorMessage = "";

				// The task belongs to the whole instance, not to a file id. While it runs, calls
				// for any file return RunningAsync without touching the database.
				if (_batchStatusResponseTask == null
					|| _batchStatusResponseTask.IsCompleted)
				{
					var connBuilder = new SqlConnectionStringBuilder(connectionString)
					{
						InitialCatalog = dbName,
						MultipleActiveResultSets = true
					};
					connectionString = connBuilder.ToString();

					var config = new Configuration();
					if (!config.GetAndValidateConfiguration(connectionString, dbName, out var message))
						throw new Exception(message);

					using (var conx = ConnectionFactory.GetConnection(connectionString))
					{
						conx.Open();
						conx.ChangeDatabase(dbName);

						var paymentFile = PaymentFile.GetById(conx, fileId);

						// A completed file, or one the service never gave a batch id, has nothing
						// to poll.
						if (paymentFile.Status == FileStatus.Completed
							|| string.IsNullOrWhiteSpace(paymentFile.RemoteBatchIdString))
						{
							return false;
						}

						// Exclusive access taken here stays held across calls while the task runs.
						// The finally block releases it once the task field is null again.
						if (_batchStatusResponseTask == null)
						{
							// Process just started, and this object has not yet executed a task to fetch this file's response.
							if (!ConcurrencyController.GetExclusiveAccess(connectionString)) return false;

							// We can wait up to a week for this response, so we don't need to wait until it finishes.
							_batchStatusResponseTask = HttpConnector.GetBatchResult(config, paymentFile.RemoteBatchIdString);

							errorMessage = RunningAsync;
							return false; // This signals that the process is not finished.
						}

						// Task.Exception is an AggregateException, and its inner exception carries
						// the request failure. Clearing the field first makes finally release
						// access and lets the next call start a new request.
						var exception = _batchStatusResponseTask.Exception;
						if (exception != null)
						{
							_batchStatusResponseTask = null; // To allow a retry
							throw new Exception(exception.InnerException?.Message ?? exception.Message);
						}

						// IsCompleted was checked above, so Result does not block here.
						var jsonResponse = _batchStatusResponseTask.Result;
						_batchStatusResponseTask = null; // No longer needed. Any un-finished process will restart with this instance.

						return ProcessBatchStatusResponse(
							fileId,
							ref errorMessage,
							jsonResponse,
							conx,
							paymentFile,
							config);
					}
				}

				errorMessage = RunningAsync;
				return false; // This signals that the process is not finished.

			}
			catch (Exception ex)
			{
				errorMessage = Utils.GetInnerMessage(ex);
				return false;
			}
			finally
			{
				// Also runs on the early returns made before any task started, so access is
				// released whenever no request is pending.
				if (_batchStatusResponseTask == null)
					ConcurrencyController.ReleaseExclusiveAccess(connectionString);
			}
		}

		/// <summary>
		/// True means polling can stop: either a changed error status was recorded as RemoteError,
		/// or a processed batch had its payments and bulk payment handled. NotFound, InProcess and
		/// unchanged statuses return false, so the caller polls again.
		/// </summary>
		private bool ProcessBatchStatusResponse(
			int fileId,
			ref string errorMessage,
			string jsonResponse,
			SqlConnection conx,
			PaymentFile paymentFile,
			Configuration config)
		{
			var mpsResponse = JsonConvert.DeserializeObject<MpsBatchStatusResponse>(jsonResponse);
			var status = mpsResponse.RemoteStatus;

			if (status == RemoteBatchStatus.NotFound)
			{
				PaymentFile.ConditionallyUpdateStatusMessage(conx, fileId, FileStatus.Processing, "Batch is not accessible");
				return false;
			}

			if (status == RemoteBatchStatus.InProcess)
			{
				PaymentFile.ConditionallyUpdateStatusMessage(conx, fileId, FileStatus.Processing, "Batch is being processed");
				return false;
			}

			// An unchanged status returns before anything is written, so repeated polls don't save
			// duplicate response files.
			if (!StatusChanged(paymentFile.Status, status))
				return false;

			// The raw response is saved before any payment update, so it is kept even if
			// processing fails. A failed path update is only logged and does not stop processing.
			SaveResponseToFile(fileId, config, jsonResponse, out var responseFileName, out var responseFilePath);
			RecordResponseFileReference(conx, fileId, responseFileName, responseFilePath, paymentFile.PaymentFileName);

			if (status == RemoteBatchStatus.ValidationIssue || status == RemoteBatchStatus.Error)
			{
				PaymentFile.UpdateStatus(conx, fileId, FileStatus.RemoteError, mpsResponse.StatusMessage);
			}
			else
			{
				var fundingType = GetFundingType(conx, fileId);
				// Payment errors don't stop the bulk step. With individual funding, the method
				// still returns true with errorMessage set.
				ProcessIndividualPayments(conx, fileId, fundingType, mpsResponse, out errorMessage);
				if (fundingType == FundingType.Bulk && !CreateBulkPayment(conx, fileId, paymentFile.PaymentFileName, out var bulkErrorMessage))
				{
					// E.g. "Multiple errors" plus a bulk message gives "Multiple errors\n<bulk
					// message>".
					errorMessage = string.IsNullOrEmpty(errorMessage) ? bulkErrorMessage : $"{errorMessage}\n{bulkErrorMessage}";
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// withPrompt tells whether an allowed action needs user confirmation, and every path sets
		/// it. An unknown status throws.
		/// </summary>
		public bool CanDoActionInStatus(BatchAction action, FileStatus fileStatus, out bool withPrompt)
		{
			switch (fileStatus)
			{
				case FileStatus.Received:
					// Process restarted with files waiting to be processed.
					withPrompt = false;
					return action == BatchAction.Abandon || action == BatchAction.Expire;

				case FileStatus.Processing:
					withPrompt = true;
					return action == BatchAction.Abandon || action == BatchAction.Release || action == BatchAction.Expire;

				case FileStatus.SubmissionErrors:
					withPrompt = false;
					return action == BatchAction.Abandon || action == BatchAction.Release || action == BatchAction.Expire;

				// A successful file can only be expired, with a prompt, or voided, without one.
				case FileStatus.Successful:
					if (action == BatchAction.Expire)
					{
						withPrompt = true;
						return true;
					}
					withPrompt = false;
					return action == BatchAction.Void;

				case FileStatus.RemoteError:
					withPrompt = false;
					return action == BatchAction.Abandon || action == BatchAction.Expire;

				case FileStatus.Completed:
				case FileStatus.Voided:
					withPrompt = false;
					return false;

				case FileStatus.NoResponse:
					withPrompt = false; // Maximum number of polling attempts reached
					return action == BatchAction.Release || action == BatchAction.Expire;

				default:
					throw new ArgumentOutOfRangeException(nameof(fileStatus), fileStatus, null);
			}
		}


		#region Private methods

		/// <summary>
		/// Determines if the Zalvario Payment services batch status has changed in relation to the specified status of the payment batch.
		/// </summary>
		/// <param name="paymentFileStatus">The status of the payment batch as recorded in GP.</param>
		/// <param name="remoteStatus">The status of the batch as reported by the Zalvario Payment services responses.</param>
		/// <returns>True if the Zalvario Payment services batch status has changed in relation to the specified status of the payment batch.</returns>
		private bool StatusChanged(FileStatus paymentFileStatus, RemoteBatchStatus remoteStatus)
		{
			// NotFound and InProcess never count as a change. Unknown remote statuses throw.
			switch (remoteStatus)
			{
				case RemoteBatchStatus.InProcess:
					return false;

				case RemoteBatchStatus.Processed:
					// Batch was processed, check if the status is not one of the states a processed batch can have.
					return paymentFileStatus != FileStatus.Successful && paymentFileStatus != FileStatus.Completed;

				case RemoteBatchStatus.Error:
				case RemoteBatchStatus.ValidationIssue:
					// Error and ValidationIssue both lead to RemoteError, so an error is recorded
					// only once.
					return paymentFileStatus != FileStatus.RemoteError;

				case RemoteBatchStatus.NotFound:
					return false;

				default:
					throw new ArgumentOutOfRangeException();
			}
		}

		/// <summary>
		/// Determines if the provided Newtonsoft.Json.Linq.JObject is for a voided batch.
		/// </summary>
		/// <param name="jsonResponse">The Newtonsoft.Json.Linq.JObject to examine.</param>
		/// <returns>True if the Newtonsoft.Json.Linq.JObject is for a voided batch.</returns>
		private static bool BatchIsVoided(JObject jsonResponse)
		{
			// Voided only when neither payments path exists. If either one is present, the batch
			// is not voided.
			return jsonResponse.SelectToken("$.PaymentsResponse.CustomReturnFile.Payments") == null &&
				jsonResponse.SelectToken("$.PaymentsResponse.ReturnFile.Payments.Payment") == null;
		}

		/// <summary>
		/// Records processed file reference for the given batch.
		/// </summary>
		/// <param name="conx">SQL connection to use for query.</param>
		/// <param name="fileId">The id of the batch.</param>
		/// <param name="responseFileName">The response file name.</param>
		/// <param name="responseFilePath">The path to the response file.</param>
		/// <param name="paymentFileName">The name of the payment file being processed.</param>
		/// <returns>True if successful, false otherwise.</returns>
		private static bool RecordResponseFileReference(SqlConnection conx, int fileId, string responseFileName, string responseFilePath, string paymentFileName)
		{
			// SELECT @@ROWCOUNT returns the number of rows the update touched. Exactly one is
			// expected for a file id.
			var sqlStr = "update dbo.MEEP_PaymentFile" + Environment.NewLine +
						"    set MEEP_ResponseFileName = @ResponseFileName" + Environment.NewLine +
						"      , MEEP_ResponseFilePath = @ResponseFilePath" + Environment.NewLine +
						" WHERE MEEP_PmtFileRcdId = @fileId" + Environment.NewLine +
						 " SELECT @@ROWCOUNT" + Environment.NewLine;

			var message = "";
			try
			{
				using (var command = conx.CreateCommand())
				{
					if (conx.State != ConnectionState.Open) conx.Open();
					command.CommandText = sqlStr;
					command.Parameters.AddWithValue("@ResponseFileName", responseFileName);
					command.Parameters.AddWithValue("@ResponseFilePath", responseFilePath);
					command.Parameters.AddWithValue("@fileId", fileId);
					var ret = (int)command.ExecuteScalar();
					if (ret == 1)
					{
						return true;
					}
					else
					{
						message = $"Unexpected response when updating payment file:{ret} rows affected.";
						return false;
					}
				}
			}
			catch (Exception ex)
			{
				message = ex.Message;
				return false;
			}
			finally
			{
				// Every failure path leaves message non-empty, so each failure is logged here and
				// success logs nothing.
				if (!string.IsNullOrWhiteSpace(message))
				{
					new DiagnosticLog()
					{
						CreatedUser = CompanyConfiguration.GpUser,
						IncidentOrigin = PaymentProcessor.ProcessPaymentResponseFile,
						IncidentCode = 0,
						IncidentText = $"Unable to record process file name and path for batch {paymentFileName}: {message}"
					}.Log();
				}
			}
		}

		/// <summary>
		/// Saves the response JSON to a file.
		/// </summary>
		/// <param name="fileId">The id of the file being processed.</param>
		/// <param name="config">A MeepConfig object, to access the path to save the file.</param>
		/// <param name="response">The response text to save.</param>
		/// <param name="responseFileName">The name of the output file.</param>
		/// <param name="responseFilePath">The path where the response file was saved.</param>
		private static void SaveResponseToFile(int fileId, Configuration config, string response, out string responseFileName, out string responseFilePath)
		{
			// E.g. Response_<yyyyMMddHHmmss>-42.json. A second response for the same file within
			// one second replaces the first, because WriteAllText overwrites existing files.
			responseFileName = $"Response_{DateTime.Now:yyyyMMddHHmmss}-{fileId}.json";
			responseFilePath = config.Company.InPathProcessedFiles;
			Directory.CreateDirectory(responseFilePath);
			File.WriteAllText(Path.Combine(responseFilePath, responseFileName), response);
		}

		/// <summary>
		/// Processes payments to update the corresponding records in GP.
		/// If FundingType type is Bulk, then only the payment header is updated, but individual payment information is not.
		/// If there is more than one error, no error message is returned.
		/// </summary>
		/// <param name="conx">The connection to use.</param>
		/// <param name="fileId">The id of the file being processed.</param>
		/// <param name="fundingType">The type of funding used in this file.</param>
		/// <param name="response">The response for payment batch status.</param>
		/// <param name="message">If any error occurred, the error message is returned here.</param>
		private static void ProcessIndividualPayments(SqlConnection conx, int fileId, FundingType fundingType, MpsBatchStatusResponse response, out string message)
		{
			// Keyed by error code, so only the first message per distinct code is kept. Code 0
			// means the payment succeeded.
			var remoteErrors = new Dictionary<int, string>();

			foreach (var responsePayment in response.Payments)
			{
				var errorCode = Payment.HandleResponse(conx, fileId, fundingType, responsePayment, out var errorMessage);
				if (errorCode != 0 && !remoteErrors.ContainsKey(errorCode))
					remoteErrors.Add(errorCode, errorMessage);
			}

			// Codes 5, 5 give the first message for 5. Codes 5, 7 give "Multiple errors". No
			// failures give "".
			if (remoteErrors.Count == 1)
				message = remoteErrors.Values.First();
			else if (remoteErrors.Count > 1)
				message = "Multiple errors";
			else
				message = "";
		}

		/// <summary>
		/// Uses stored procedure to create bulk payments.
		/// </summary>
		/// <param name="conx">The connection to use.</param>
		/// <param name="fileId">The id of the file being processed.</param>
		/// <param name="paymentFileName">The name of the payment file being processed.</param>
		/// <param name="errorMessage">Any error message will be returned here.</param>
		/// <returns>True if no errors were encountered, false otherwise.</returns>
		private static bool CreateBulkPayment(SqlConnection conx, int fileId, string paymentFileName, out string errorMessage)
		{
			errorMessage = null;
			try
			{
				using (var command = conx.CreateCommand())
				{
					command.CommandType = CommandType.StoredProcedure;
					command.CommandText = Deployment.CreateBulkPayment;
					command.Parameters.AddWithValue("@fileId", fileId);
					// The procedure reports failure through this output parameter, and at most 255
					// characters come back.
					command.Parameters.Add(new SqlParameter
					{
						ParameterName = "@errorMessage",
						DbType = DbType.String,
						Size = 255,
						Direction = ParameterDirection.Output
					});
					command.ExecuteNonQuery();
					// DBNull when the procedure set no message. errorMessage then stays null and
					// the call counts as successful.
					if (command.Parameters["@errorMessage"].Value != DBNull.Value)
						errorMessage = (string)command.Parameters["@errorMessage"].Value;

					// A whitespace-only message also counts as success.
					return string.IsNullOrWhiteSpace(errorMessage);
				}
			}
			catch (Exception ex)
			{
				errorMessage = ex.Message;
				return false;
			}
			finally
			{
				if (!string.IsNullOrWhiteSpace(errorMessage))
				{
					new DiagnosticLog()
					{
						CreatedUser = CompanyConfiguration.GpUser,
						IncidentOrigin = PaymentProcessor.ProcessPaymentResponseFile,
						IncidentCode = 0,
						IncidentText = $"Unable to create bulk payment for batch {paymentFileName}: {errorMessage}"
					}.Log();
				}
			}
		}

		/// <summary>
		/// Gets the funding type of the payment batch.
		/// </summary>
		/// <param name="conx">The connection to use.</param>
		/// <param name="fileId">The id of the file being processed.</param>
		/// <returns>The funding type of the payment batch.</returns>
		private static FundingType GetFundingType(SqlConnection conx, int fileId)
		{
			var sqlStr = "select  cb.MEEP_Bank_Account_Id" + Environment.NewLine +
						"  from dbo.MEEP_ConfigCheckbook_SETP cb" + Environment.NewLine +
						"join dbo.MEEP_PaymentFile pf on pf.CHEKBKID = cb.CHEKBKID" + Environment.NewLine +
						" where pf.MEEP_PmtFileRcdId = @fileId" + Environment.NewLine;
			using (var command = conx.CreateCommand())
			{
				if (conx.State != ConnectionState.Open) conx.Open();
				command.CommandText = sqlStr;
				command.Parameters.AddWithValue("@fileId", fileId);
				// If no checkbook row exists for the file, the query gives null and the cast
				// throws. ProcessResponse turns that into its error message.
				var accId = (int)command.ExecuteScalar();
				// Only the Bulk account id means bulk funding. Every other id is treated as
				// individual.
				if (accId == (int)RemoteBankAccount.AccountFundingType.Bulk) return FundingType.Bulk;
				else return FundingType.Individual;
			}
		}

		#endregion
	}
}
