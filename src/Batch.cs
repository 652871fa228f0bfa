/*
 * Loads one payment file record and its payments from SQL Server, checks them and turns them into
 * the JSON body sent to the payment service. Get is the entry point: it runs two record-preparing
 * procedures, reads the file header joined to checkbook, location, bank and currency data, then
 * fills Payments through Payment.GetPayments on the same connection. Validate and Serialize work
 * on that loaded state. ProcessUploadResponse writes the uploaded file name and path back to the
 * file row keyed by PmtFileRcdId, which Get set.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using Zalvario.Meep.Connector.QuanoRen.Mps;
using Newtonsoft.Json;

namespace Zalvario.Meep.Connector.QuanoRen
{
    /// <summary>
    /// A payment batch read from the payment file tables and serialized for the payment service
    /// </summary>
    internal class Batch
    {
        public string DbName { get; set; }
        public string EnrollmentGuid { get; set; }
        public string CallType { get; set; }
        public string CurrencyIsoCode { get; set; }
        public string GpBatchId { get; set; }
        public string RemoteBatchId { get; set; }
        public string LocationId { get; set; }
        public string LocationName { get; set; }
        public string ContactName { get; set; }
        public string DoingBusinessAs { get; set; }
        public string AddressLine1 { get; set; }
        public string AddressLine2 { get; set; }
        public string AddressLine3 { get; set; }
        public string AddressLine4 { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string PostalCode { get; set; }
        public string CountryCode { get; set; }
        public string CheckbookId { get; set; }
        public string RemoteId { get; set; }
        public string RemoteBankAccount { get; set; }
        public string BankId { get; set; }
        public string BankName { get; set; }

        /// <summary>
        /// Get stores a list built with ToList, so Validate and Serialize enumerate the same
        /// Payment objects rather than the sequence returned by Payment.GetPayments.
        /// </summary>
        public System.Collections.Generic.IEnumerable<Payment> Payments { get; set; } 

        /// <summary>
        /// Set only by Get; ProcessUploadResponse uses it to pick the file row to update.
        /// </summary>
        internal int PmtFileRcdId { get; set; }

        /// <summary>
        /// Builds an MpsPaymentBatch from the header fields and wraps every payment in an
        /// MpsPayment that also carries three values copied from the batch header. It then
        /// serializes the result with Json.NET. Any exception, including a null CallType or
        /// Payments, is caught: json is set to an empty string, message gets the inner exception's
        /// text when there is one, and false is returned.
        /// </summary>
        public bool Serialize(out string json, out string message)
        {
            try
            {
                // CreateDate is the local time of serialization, not the time the records were
                // read.
                var mpsBatch = new MpsPaymentBatch
                {
                    CreateDate = DateTime.Now,  
                    PaymentBatchId = GpBatchId,
                    PaymentBatchGuid = RemoteBatchId,
                    EnrollmentGuid = EnrollmentGuid,
                    CallType = CallType.Trim()
                };
                
                foreach (var payment in Payments)
                {
                    // Every payment in one batch receives the same RemoteBankAccount, RemoteId and
                    // CheckbookId values.
                    var mpsPayment = new MpsPayment(payment)
                    {
                        CompanyBranchID = RemoteBankAccount,
                        RemoteEntityID = RemoteId,
                        CompanyBankID = CheckbookId
                    };
                    mpsBatch.Payments.Add(mpsPayment);
                }

                json = JsonConvert.SerializeObject(mpsBatch);
                message = "";
                return true;
            }
            catch (Exception exc)
            {
                json = "";
                message = exc.InnerException != null ? exc.InnerException.Message : exc.Message;
                return false;
            }
        }

        /// <summary>
        /// Each payment appends its own messages to the shared list, and success is judged by
        /// comparing the list size before and after, so messages already in the list do not cause
        /// failure. For example, a list holding 2 messages that grows to 3 returns false, while one
        /// that stays at 2 returns true.
        /// </summary>
        internal bool Validate (System.Collections.Generic.IList<string> errorMessages)
        {
            if (errorMessages == null) throw new ArgumentNullException(nameof(errorMessages));

            var initCount = errorMessages.Count;
            foreach(var payment in Payments)
                payment.Validate(errorMessages);
            
            return errorMessages.Count == initCount;
        }

        /// <summary>
        /// Reads the header for payment file fileId and returns a Batch with its payments loaded.
        /// conf supplies EnrollmentGuid, CallType and the currency fallback, and systemDb names the
        /// database holding the currency table. Throws when no header row comes back, which also
        /// happens when the file's checkbook has no row in MEEP_ConfigCheckbook_SETP or CM00100,
        /// because those tables are inner joins.
        /// </summary>
        public static Batch Get(SqlConnection sqlConnection, int fileId, string dbName, string systemDb,
            Configuration conf)
        {
            // The batch executes GenerateUnappliedRecords and MeepGenerateGuids before the select,
            // so each call assigns fresh GUIDs, and the RemoteBatchId read here is the one just
            // generated. Columns wrapped in isnull come back as empty strings. Columns read
            // without isnull make the string casts below throw InvalidCastException if they are
            // NULL.
            string query =
                "Declare @Message varchar(1000)" + Environment.NewLine +
                "exec dbo." + Deployment.GenerateUnappliedRecords + " @fileId, @Message" + Environment.NewLine +
                "exec dbo." + QuanoRenDeployment.GenerateGuids + " @fileId" + Environment.NewLine +
                "select PmtFileRcdId = fil.MEEP_PmtFileRcdId" + Environment.NewLine +
                "     , GpBatchId = fil.BACHNUMB " + Environment.NewLine + 
                "     , RemoteBatchId = fil.MEEP_RemoteBatchIdString " + Environment.NewLine + 
                "     , LocationId = cbk.LOCATNID" + Environment.NewLine +
                "     , LocationName = isnull(loc.LOCATNNM, '')" + Environment.NewLine + 
                "     , ContactName = isnull(loc.ADRCNTCT, '')" + Environment.NewLine + 
                "     , DoingBusinessAs = ''" + Environment.NewLine + 
                "     , AddressLine1 = isnull(loc.ADDRESS1, '')" + Environment.NewLine + 
                "     , AddressLine2 = isnull(loc.ADDRESS2, '')" + Environment.NewLine + 
                "     , AddressLine3 = isnull(loc.ADDRESS3, '')" + Environment.NewLine + 
                "     , AddressLine4 = ''" + Environment.NewLine +
                "     , City = isnull(loc.CITY, '')" + Environment.NewLine + 
                "     , State = isnull(loc.STATE, '') " + Environment.NewLine + 
                "     , PostalCode = isnull(loc.ZIPCODE, '')" + Environment.NewLine + 
                "     , BankId = cbk.BANKID" + Environment.NewLine + 
                "     , BankName = isnull(bnk.BANKNAME, '')" + Environment.NewLine + 
                "     , CheckbookId = cbk.CHEKBKID" + Environment.NewLine + 
                "     , RemoteBankAccount = mcb.MEEP_RemoteBankAccount" + Environment.NewLine + 
                "     , RemoteId = mcb.MEEP_RemoteId" + Environment.NewLine + 
                "    , CurrencyIsoCode = isnull(cy.ISOCURRC, @FunctionalCurrencyCode)"+ Environment.NewLine + 

                "from dbo.MEEP_PaymentFile fil" + Environment.NewLine + 
                "join dbo.MEEP_ConfigCheckbook_SETP mcb on mcb.CHEKBKID = fil.CHEKBKID" + Environment.NewLine + 
                "join dbo.CM00100 cbk on cbk.CHEKBKID = fil.CHEKBKID" + Environment.NewLine + 
                "left join dbo.SY00600 loc on loc.CMPANYID = cbk.CMPANYID and loc.LOCATNID = cbk.LOCATNID" + Environment.NewLine +
                "left join dbo.SY04100 bnk on bnk.BANKID = cbk.BANKID" + Environment.NewLine + 
                "left join "+ systemDb +".dbo.MC40200 cy on cy.CURNCYID = cbk.CURNCYID" + Environment.NewLine + 
                "where fil.MEEP_PmtFileRcdId = @fileId" + Environment.NewLine;

            using (var cmd = sqlConnection.CreateCommand())
            {
                cmd.CommandText = query;
                cmd.Parameters.AddWithValue("@fileId", fileId);
                // CurrencyIsoCode falls back to the company's functional currency code when the
                // checkbook currency has no match, and to an empty string when that code is null
                // too.
                cmd.Parameters.AddWithValue("@FunctionalCurrencyCode", conf.Company.FunctionalCurrencyCode ?? "");
                using (var rdr = cmd.ExecuteReader())
                {
                    // Only the first returned row is read.
                    if (rdr.Read())
                    {
                        var batch = new Batch
                        {
                            DbName = dbName,
                            EnrollmentGuid = conf.EnrollmentGuid,
                            CallType = conf.CallType,
                            PmtFileRcdId = (int) rdr["PmtFileRcdId"],
                            GpBatchId = ((string) rdr["GpBatchId"]).Trim(),
                            RemoteBatchId = ((string) rdr["RemoteBatchId"]).Trim(),
                            LocationId = ((string) rdr["LocationId"]).Trim(),
                            LocationName = ((string) rdr["LocationName"]).Trim(),
                            ContactName = ((string) rdr["ContactName"]).Trim(),
                            DoingBusinessAs = ((string) rdr["DoingBusinessAs"]).Trim(),
                            AddressLine1 = ((string) rdr["AddressLine1"]).Trim(),
                            AddressLine2 = ((string) rdr["AddressLine2"]).Trim(),
                            AddressLine3 = ((string) rdr["AddressLine3"]).Trim(),
                            AddressLine4 = ((string) rdr["AddressLine4"]).Trim(),
                            City = ((string) rdr["City"]).Trim(),
                            State = ((string) rdr["State"]).Trim(),
                            PostalCode = ((string) rdr["PostalCode"]).Trim(), 
                            BankId = ((string) rdr["BankId"]).Trim(),
                            BankName = ((string) rdr["BankName"]).Trim(),
                            CheckbookId = ((string) rdr["CheckbookId"]).Trim(),
                            RemoteBankAccount = ((string) rdr["RemoteBankAccount"]).Trim(),
                            RemoteId = ((string) rdr["RemoteId"]).Trim(),
                            CurrencyIsoCode = ((string) rdr["CurrencyIsoCode"]).Trim()
                        };
                        // The reader must be closed before GetPayments runs its own command on
                        // this connection, since a SqlConnection allows one open reader unless
                        // multiple active result sets are enabled.
                        rdr.Close();

                        batch.Payments = Payment.GetPayments(sqlConnection, batch).ToList();

                        return batch;
                    }

                    rdr.Close();
                    throw new Exception("Invalid file or checkbook ID");
                }
            }
        }

        internal void ProcessUploadResponse(SqlConnection conx, string fileName, string filePath)
        {
            string query =
                "update dbo.MEEP_PaymentFile" + Environment.NewLine +
                "    set MEEP_PaymentFileName = @PaymentFileName" + Environment.NewLine +
                "      , MEEP_PaymentFilePath = @PaymentFilePath" + Environment.NewLine +
                "      , MEEP_RemoteBatchId = @fileId" + Environment.NewLine +
                " WHERE MEEP_PmtFileRcdId = @fileId" + Environment.NewLine +
                " SELECT @@ROWCOUNT" + Environment.NewLine;

            using (var cmd = conx.CreateCommand())
            {
                // The connection is opened only when needed and is left open afterwards.
                if (conx.State != System.Data.ConnectionState.Open) conx.Open();
                cmd.CommandText = query;
                cmd.Parameters.AddWithValue("@PaymentFileName", fileName);
                cmd.Parameters.AddWithValue("@PaymentFilePath", filePath);
                cmd.Parameters.AddWithValue("@fileId", PmtFileRcdId);
                var count = (int)cmd.ExecuteScalar();
                if (count != 1)
                {
                    var diagnostic = new DiagnosticLog
                    {
                        CreatedUser = CompanyConfiguration.GpUser,
                        IncidentOrigin = System.Reflection.MethodBase.GetCurrentMethod().Name,
                        IncidentCode = 0,
                        IncidentText = String.Format("Unexpected response when updating payment file:{0} rows affected.", count)
                    };
                    diagnostic.Log();
                }

            }
        }

    }
}
