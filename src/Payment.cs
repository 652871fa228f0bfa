/*
 * Loads the payment headers of one batch file from SQL Server into Payment objects, attaches each
 * payment's applied detail rows, checks required vendor and address data, and writes back the
 * method, funding type and date reported for a payment. GetPayments asks GetCustomConfig whether
 * the optional custom function exists, builds one query from fixed columns plus that fragment, and
 * for each row calls PaymentDetail.GetAllForPayment with the payment's record id. Location,
 * currency and database name are read through the shared Batch, so Batch must be set before those
 * properties are used. Validate appends to a caller's message list, and HandleResponse reports
 * failure through a return code and message instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Zalvario.Meep.Connector.QuanoRen.Mps;

namespace Zalvario.Meep.Connector.QuanoRen
{
    internal class Payment
    {
        /// <summary>
        /// Name of an optional table-valued function looked up in sys.objects; when it exists, its
        /// columns are left-joined per payment record.
        /// </summary>
        private const string CustomTvf = "MEEP_QuanoRen_PaymentFields";
        public string VendorId { get; set; }
        /// <summary>
        /// Reads through Batch like the properties below, so it throws NullReferenceException if
        /// Batch is null.
        /// </summary>
        public string AdditionalVendorId => DbName;
        public string VendorName { get; set; }
        public string CheckName { get; set; }
        public string Email { get; set; }
        public string VendorAccount { get; set; }
        public bool Is1099 { get; set; }
        public string PayeePhone { get; set; }
        public string CorpAddressLine1 { get; set; }
        public string CorpAddressLine2 { get; set; }
        public string CorpAddressLine3 { get; set; }
        public string CorpAddressLine4 { get; set; }
        public string CorpAddressCity { get; set; }
        public string CorpAddressState { get; set; }
        public string CorpAddressPostalCode { get; set; }
        public string CorpCountryCode { get; set; }
        public string RemitAddressId { get; set; }
        public string RemitAddressLine1 { get; set; }
        public string RemitAddressLine2 { get; set; }
        public string RemitAddressLine3 { get; set; }
        public string RemitAddressLine4 { get; set; }
        public string RemitAddressCity { get; set; }
        public string RemitAddressState { get; set; }
        public string RemitAddressPostalCode { get; set; }
        public string RemitCountryCode { get; set; }
        public string ExternalId { get; set; }
        public string Number { get; set; }
        public string Date { get; set; }
        public decimal Amount { get; set; }
        public string Memo { get; set; }
        public string ExpenseDate { get; set; }
        public string UserDefined1 { get; set; }
        public string UserDefined2 { get; set; }
        public string UserDefined3 { get; set; }
        public string UserDefined4 { get; set; }
        public string UserDefined5 { get; set; }
        public string CustomComment { get; set; }
        public string CustomVendorAccount { get; set; }
        public IEnumerable<PaymentDetail> PaymentDetails { get; set;  }

        public Batch Batch { get; set; }
        public string LocationId => Batch.LocationId;
        public string Currency => Batch.CurrencyIsoCode;
        public string DbName => Batch.DbName;
        public int PmtRcdId { get; set; }

        /// <summary>
        /// Appends one message per failed check, each prefixed with the vendor id, and returns true
        /// only when this call added nothing; earlier entries in the list do not affect the result
        /// because only the count before and after is compared. A zero Amount passes.
        /// PaymentDetails must be non-null, since Any is called on it. Example: a payment with no
        /// remit-to City and State adds two messages and returns false.
        /// </summary>
        internal bool Validate(IList<string> errorMessages)
        {
            if (errorMessages == null) throw new ArgumentNullException(nameof(errorMessages));
            var before = errorMessages.Count;

            if (string.IsNullOrWhiteSpace(CheckName)) errorMessages.Add($"Vendor {VendorId}: Check name is missing");

            if (string.IsNullOrWhiteSpace(CorpAddressLine1)) errorMessages.Add($"Vendor {VendorId}: primary address Line 1 is missing");
            if (string.IsNullOrWhiteSpace(CorpAddressCity)) errorMessages.Add($"Vendor {VendorId}: primary address City is missing");
            if (string.IsNullOrWhiteSpace(CorpAddressState)) errorMessages.Add($"Vendor {VendorId}: primary address State is missing");
            if (string.IsNullOrWhiteSpace(CorpAddressPostalCode)) errorMessages.Add($"Vendor {VendorId}: primary address Zip Code is missing");

            if (string.IsNullOrWhiteSpace(RemitAddressLine1)) errorMessages.Add($"Vendor {VendorId}: remit-to address Line 1 is missing");
            if (string.IsNullOrWhiteSpace(RemitAddressCity)) errorMessages.Add($"Vendor {VendorId}: remit-to address City is missing");
            if (string.IsNullOrWhiteSpace(RemitAddressState)) errorMessages.Add($"Vendor {VendorId}: remit-to address State is missing");
            if (string.IsNullOrWhiteSpace(RemitAddressPostalCode)) errorMessages.Add($"Vendor {VendorId}: remit-to address Zip Code is missing");

            // Only strictly negative amounts are rejected here.
            if (Amount < 0) errorMessages.Add($"Vendor {VendorId}: Negative payments cannot be processed");

            if (!PaymentDetails.Any()) errorMessages.Add($"Vendor {VendorId}: there must be at least one applied document");
            // Each detail writes into the same list, so a message from any detail also makes this
            // method return false.
            foreach(var detail in PaymentDetails) detail.Validate(errorMessages);

            return before == errorMessages.Count;
        }

        /// <summary>
        /// Runs lazily: no SQL executes until the result is enumerated, and the command and reader
        /// are disposed when enumeration ends or the enumerator is disposed. Before the main query,
        /// a separate query checks whether the custom function exists. Each row becomes one Payment
        /// that shares the given batch, with its details loaded before it is yielded.
        /// </summary>
        public static IEnumerable<Payment> GetPayments(SqlConnection sqlConnection, Batch batch)
        {
            var fileId = batch.PmtFileRcdId;

            // Both fragments end with a newline so they can be placed between the fixed column
            // list and the FROM and JOIN lines.
            GetCustomConfig(sqlConnection, out var customSelect, out var customJoin);

            var sqlText = "select PmtRcdId = ISNULL(pmt.MEEP_PmtRcdId, '')" + Environment.NewLine +
                         ", VendorId = ISNULL(vnd.VENDORID, '')" + Environment.NewLine +
                         ", CheckName = ISNULL(vnd.VNDCHKNM, '')" + Environment.NewLine +
                         ", VendorName = ISNULL(vnd.VENDNAME, '')" + Environment.NewLine +
                         ", VendorAccount = ISNULL(vnd.ACNMVNDR, '')" + Environment.NewLine +
                         ", Is1099 = case when vnd.VADCD1099 = '' then 0 else 1 end" + Environment.NewLine +
                         ", PayeePhone = ISNULL(cad.PHNUMBR1, '')" + Environment.NewLine +
                         ", CorpAddressLine1 = ISNULL(cad.ADDRESS1, '')" + Environment.NewLine +
                         ", CorpAddressLine2 = ISNULL(cad.ADDRESS2, '')" + Environment.NewLine +
                         ", CorpAddressLine3 = ISNULL(cad.ADDRESS3, '')" + Environment.NewLine +
                         ", CorpAddressLine4 = ''" + Environment.NewLine +
                         ", CorpAddressCity = ISNULL(cad.CITY, '')" + Environment.NewLine +
                         ", CorpAddressState = ISNULL(cad.STATE, '')" + Environment.NewLine +
                         ", CorpAddressPostalCode = ISNULL(cad.ZIPCODE, '')" + Environment.NewLine +
                         ", RemitAddressId = ISNULL(rad.ADRSCODE, '')" + Environment.NewLine +
                         ", RemitAddressLine1 = ISNULL(rad.ADDRESS1, '')" + Environment.NewLine +
                         ", RemitAddressLine2 = ISNULL(rad.ADDRESS2, '')" + Environment.NewLine +
                         ", RemitAddressLine3 = ISNULL(rad.ADDRESS3, '')" + Environment.NewLine +
                         ", RemitAddressLine4 = ''" + Environment.NewLine +
                         ", RemitAddressCity = ISNULL(rad.CITY, '')" + Environment.NewLine +
                         ", RemitCountryCode = ISNULL(rad.CCode, '')" + Environment.NewLine +
                         ", RemitAddressState = ISNULL(rad.STATE, '')" + Environment.NewLine +
                         ", RemitAddressPostalCode = ISNULL(rad.ZIPCODE, '')" + Environment.NewLine +
                         ", ExternalId = ISNULL(pmt.MEEP_TransactionIdString, '')" + Environment.NewLine +
                         ", Number = ISNULL(pmt.DOCNUMBR, '')" + Environment.NewLine +
                         ", Date = ISNULL(pmt.MEEP_PaymentDate, '')" + Environment.NewLine +
                         ", Amount = ISNULL(pmt.MEEP_PaymentAmount, '')" + Environment.NewLine +
                         ", ExpenseDate = ISNULL(pmt.MEEP_PaymentDate, '')" + Environment.NewLine +
                         customSelect +
                         "from dbo.MEEP_Payment pmt" + Environment.NewLine +
                         customJoin +
                         "join dbo.PM00200 vnd on vnd.VENDORID = pmt.VENDORID" + Environment.NewLine +
                         "left join dbo.PM00300 cad on cad.VENDORID = vnd.VENDORID and cad.ADRSCODE = vnd.VADDCDPR" + Environment.NewLine +
                         "left join dbo.PM00300 rad on rad.VENDORID = pmt.VENDORID and rad.ADRSCODE = pmt.ADRSCODE" + Environment.NewLine +
                         "where pmt.MEEP_PmtFileRcdId = @FileId" + Environment.NewLine +
                         "";

            using (var command = sqlConnection.CreateCommand())
            {
                command.CommandText = sqlText;
                // @FileId is also referenced inside the custom join, which passes it to the
                // function.
                command.Parameters.AddWithValue("@FileId", fileId);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Text columns are trimmed so the whitespace checks in Validate and the
                        // outgoing values see bare text. Custom columns are read with "as string",
                        // so a DBNull from the left join or from the null placeholders becomes
                        // null instead of throwing.
                        var pmt = new Payment
                        {
                            Batch = batch,
                            PmtRcdId = (int) reader["PmtRcdId"],
                            VendorId = ((string) reader["VendorId"]).Trim(),
                            CheckName = ((string) reader["CheckName"]).Trim(),
                            VendorName = ((string) reader["VendorName"]).Trim(),
                            Is1099 = (int)reader["Is1099"] != 0,
                            VendorAccount = ((string) reader["VendorAccount"]).Trim(),
                            PayeePhone = ((string)reader["PayeePhone"]).Trim(),
                            CorpAddressLine1 = ((string) reader["CorpAddressLine1"]).Trim(),
                            CorpAddressLine2 = ((string) reader["CorpAddressLine2"]).Trim(),
                            CorpAddressLine3 = ((string) reader["CorpAddressLine3"]).Trim(),
                            CorpAddressLine4 = ((string) reader["CorpAddressLine4"]).Trim(),
                            CorpAddressCity = ((string) reader["CorpAddressCity"]).Trim(),
                            CorpAddressState = ((string) reader["CorpAddressState"]).Trim(),
                            CorpAddressPostalCode = ((string) reader["CorpAddressPostalCode"]).Trim(),
                            RemitAddressId = ((string) reader["RemitAddressId"]).Trim(),
                            RemitAddressLine1 = ((string) reader["RemitAddressLine1"]).Trim(),
                            RemitAddressLine2 = ((string) reader["RemitAddressLine2"]).Trim(),
                            RemitAddressLine3 = ((string) reader["RemitAddressLine3"]).Trim(),
                            RemitAddressLine4 = ((string) reader["RemitAddressLine4"]).Trim(),
                            RemitAddressCity = ((string) reader["RemitAddressCity"]).Trim(),
                            RemitAddressState = ((string) reader["RemitAddressState"]).Trim(),
                            RemitCountryCode = ((string) reader["RemitCountryCode"]).Trim(),
                            RemitAddressPostalCode = ((string) reader["RemitAddressPostalCode"]).Trim(),
                            ExternalId = ((string) reader["ExternalId"]).Trim(),
                            Date = Utils.DexDateToString((DateTime) reader["Date"], "yyyy-MM-dd"),
                            Number = ((string) reader["Number"]).Trim(),
                            Amount = (decimal) reader["Amount"],
                            CustomVendorAccount = (reader["VendorCustomerAccount"] as string)?.Trim(),
                            CustomComment = (reader["InvoiceComments"] as string)?.Trim(),
                            UserDefined1 = (reader["UserDefined1"] as string)?.Trim(),
                            UserDefined2 = (reader["UserDefined2"] as string)?.Trim(),
                            UserDefined3 = (reader["UserDefined3"] as string)?.Trim(),
                            UserDefined4 = (reader["UserDefined4"] as string)?.Trim(),
                            UserDefined5 = (reader["UserDefined5"] as string)?.Trim(),
                            ExpenseDate = Utils.DexDateToString((DateTime) reader["ExpenseDate"], "yyyy-MM-dd")
                        };
                        // ToList materializes the details so Validate can enumerate them twice
                        // without running the detail query again.
                        pmt.PaymentDetails = PaymentDetail.GetAllForPayment(sqlConnection, pmt.PmtRcdId).ToList();

                        yield return pmt;
                    }
                    reader.Close();
                }
            }
        }

        /// <summary>
        /// Updates the single payment whose transaction id matches the status's ErpPaymentId,
        /// ignoring case. It returns 0 on success, -1 when the row count is not exactly one, and -2
        /// on any exception; errorMessage is always assigned. Example: if no row matches, updated
        /// is 0, so the method returns -1 with "0 rows affected."
        /// </summary>
        public static int HandleResponse(SqlConnection conx, int fileId, FundingType fundingType, MpsPaymentStatusResponse pmtStatus, out string errorMessage)
        {
            // SELECT @@ROWCOUNT follows the update in the same batch, so ExecuteScalar returns the
            // number of rows the update changed.
            string sqlText =
                "update dbo.MEEP_Payment" + Environment.NewLine +
                "    set MEEP_PaymentMethod = @PaymentMethod" + Environment.NewLine +
                "      , MEEP_FundingType = @FundingType" + Environment.NewLine +
                "      , MEEP_PaymentDate = @PaymentDate" + Environment.NewLine +
                " WHERE upper(MEEP_TransactionIdString) = @TransactionId" + Environment.NewLine +
                " SELECT @@ROWCOUNT" + Environment.NewLine;

            try
            {
                using (var sqlCmd = conx.CreateCommand())
                {
                    // Opens the connection only if it is not already open, and leaves it open on
                    // return.
                    if (conx.State != System.Data.ConnectionState.Open)
                        conx.Open();

                    sqlCmd.CommandText = sqlText;
                    // A null ErpPaymentId becomes an empty string. Upper-casing it here matches
                    // the upper() applied to the column, which gives a case-insensitive
                    // comparison.
                    sqlCmd.Parameters.AddWithValue("@TransactionId", (pmtStatus.ErpPaymentId ?? "").ToUpper());
                    sqlCmd.Parameters.AddWithValue("@PaymentMethod", (int) pmtStatus.MeepPaymentMethod);
                    sqlCmd.Parameters.AddWithValue("@FundingType", (int) fundingType);
                    sqlCmd.Parameters.AddWithValue("@PaymentDate", Utils.ToDexDate(pmtStatus.RpsPaymentDate));

                    var updated = (int)sqlCmd.ExecuteScalar();
                    // Zero matches and duplicate matches are both treated as failure. With
                    // duplicates, the update has already changed every matching row.
                    if (updated != 1)
                    {
                        errorMessage = string.Format(
                            "Unexpected response when updating payment file:{0} rows affected.", updated);
                        return -1;
                    }

                    errorMessage = "";
                    return 0;
                }
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return -2;
            }
        }

        /// <summary>
        /// Counts sys.objects rows with the custom name and a table-function type code (inline,
        /// multi-statement or CLR). Any count above zero means the function can be joined.
        /// </summary>
        private static bool FunctionExists(SqlConnection sqlConnection)
        {
            using (var cmd = sqlConnection.CreateCommand())
            {
                cmd.CommandText = "SELECT COUNT(*) FROM sys.objects WHERE name = '" + CustomTvf + "' AND type in (N'IF', N'TF', N'FT')";
                return (int) cmd.ExecuteScalar() != 0;
            }
        }

        /// <summary>
        /// The else branch selects nulls under the same column names, so the reader lookups by name
        /// in GetPayments succeed whether or not the function exists.
        /// </summary>
        private static void GetCustomConfig(SqlConnection sqlConnection, out string select, out string join)
        {
            if (FunctionExists(sqlConnection))
            {
                select = ", VendorCustomerAccount = ctvf.VendorCustomerAccount" +
                        ", InvoiceComments = ctvf.InvoiceComments" +
                        ", UserDefined1 = ctvf.UserDefined1, UserDefined2, ctvf.UserDefined2, UserDefined3=ctvf.UserDefined3, UserDefined4 = ctvf.UserDefined4, UserDefined5 = ctvf.UserDefined5" + Environment.NewLine;
                // A left join keeps payments that have no row in the function; their custom fields
                // come back null.
                join = " left join MEEP_QuanoRen_PaymentFields (@FileId) ctvf on ctvf.MEEP_PmtRcdId = pmt.MEEP_PmtRcdId" + Environment.NewLine;
            }
            else
            {
                select = ", VendorCustomerAccount = null, InvoiceComments = null, UserDefined1 = null, UserDefined2 = null, UserDefined3 = null, UserDefined4 = null, UserDefined5 = null" + Environment.NewLine;
                join = "";
            }
        }
    }
}
