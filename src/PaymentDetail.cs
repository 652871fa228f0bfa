/*
 * Reads the applied document rows of one payment record, fills defaults for missing dates and
 * numbers, and raises the gross amount to at least the net amount. Payment.GetPayments calls
 * GetAllForPayment with each header's record id, and each call checks again whether the optional
 * detail function exists, merging its columns in or selecting nulls in their place. Only rows
 * whose Selected_To_Print is nonzero are returned.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace Zalvario.Meep.Connector.QuanoRen
{
    internal class PaymentDetail
    {
        /// <summary>
        /// Name of an optional table-valued function whose columns are left-joined per detail
        /// record on MEEP_PmtDtlRcdId.
        /// </summary>
        private const string CustomTvf = "MEEP_QuanoRen_PaymentDetailFields";
        public string InvoiceNumber { get; set; }
        public decimal NetAmount { get; set; }
        public string InvoiceDate { get; set; }
        public string DueDate { get; set; }
        public string InvoiceDescription { get; set; }
        public string VoucherNumber { get; set; }
        public string PoNumber { get; set; }
        public decimal GrossAmount { get; set; }
        public decimal DiscountAmount { get; set; }
        public string ApplyDiscount { get; set; }
        public string Currency { get; set; }
        public string CustomComment { get; set; }
        public string CustomVendorAccount { get; set; }

        public string UserDefined1 { get; set; }
        public string UserDefined2 { get; set; }
        public string UserDefined3 { get; set; }
        public string UserDefined4 { get; set; }
        public string UserDefined5 { get; set; }

        /// <summary>
        /// Uses the same count-before-and-after pattern as Payment.Validate. Payment.Validate
        /// passes its own list, so any message added here also makes the payment's result false.
        /// </summary>
        internal bool Validate(IList<string> errorMessages)
        {
            if (errorMessages == null) throw new ArgumentNullException(nameof(errorMessages));
            var before = errorMessages.Count;

            return before == errorMessages.Count;
        }

        /// <summary>
        /// Lazy like Payment.GetPayments: the existence check and the detail query run only when
        /// the result is enumerated, which in Payment happens at its ToList call.
        /// </summary>
        public static IEnumerable<PaymentDetail> GetAllForPayment(SqlConnection sqlConnection, int pmtHdrRcdId)
        {
            GetCustomConfig(sqlConnection, out var select, out var join);

            // NetAmount is NegTot minus DiscTknTot, so 100.00 and 2.00 give 98.00. PurchaseOrder
            // comes from a left join to dbo.PM20000 on voucher number and document type, and is ''
            // when no voucher matches.
            var sqlText = "select RecordId = ISNULL(dtl.MEEP_PmtDtlRcdId, '')" + Environment.NewLine +
                          ", VoucherNumber = ISNULL(dtl.APFVCHNM, '')" + Environment.NewLine +
                          ", InvoiceNumber = ISNULL(dtl.DOCNUMBR, '')" + Environment.NewLine +
                          ", PurchaseOrder = isnull(vch.PORDNMBR, '')" + Environment.NewLine +
                          ", InvoiceDate = ISNULL(dtl.DOCDATE, '')" + Environment.NewLine +
                          ", InvoiceDueDate = ISNULL(dtl.DocDueDate, '')" + Environment.NewLine +
                          ", GrossAmount = ISNULL(dtl.Outstanding_Amount, '')" + Environment.NewLine +
                          ", DiscountAmount = ISNULL(dtl.DiscTknTot, '')" + Environment.NewLine +
                          ", NetAmount = dtl.NegTot - dtl.DiscTknTot" + Environment.NewLine +
                          ", TrxDesc = ISNULL(dtl.TRXDSCRN, '')" + Environment.NewLine +
                          select +
                          "FROM dbo.MEEP_PaymentDetail dtl" + Environment.NewLine +
                          join +
                          "LEFT JOIN dbo.PM20000 vch on vch.VCHRNMBR = dtl.APTVCHNM and vch.DOCTYPE = dtl.APTODCTY" + Environment.NewLine +
                          "WHERE dtl.MEEP_PmtRcdId = @PmtRcdId" + Environment.NewLine +
                          "  AND dtl.Selected_To_Print <> 0" + Environment.NewLine +
                          "";
                                                                                                                        
            using (var command = sqlConnection.CreateCommand())
            {
                command.CommandText = sqlText;
                // @PmtRcdId is also referenced by the custom join, which passes it to the
                // function.
                command.Parameters.AddWithValue("@PmtRcdId", pmtHdrRcdId);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Custom columns use "as string", so DBNull becomes null before the
                        // null-conditional Trim.
                        var detail = new PaymentDetail
                        {
                            VoucherNumber = ((string) reader["VoucherNumber"]).Trim(),
                            InvoiceNumber = ((string) reader["InvoiceNumber"]).Trim(),
                            PoNumber = ((string) reader["PurchaseOrder"]).Trim(),
                            InvoiceDescription = ((string) reader["TrxDesc"]).Trim(),
                            InvoiceDate = Utils.DexDateToString((DateTime) reader["InvoiceDate"], "yyyy-MM-dd"),
                            DueDate = Utils.DexDateToString((DateTime) reader["InvoiceDueDate"], "yyyy-MM-dd"),
                            GrossAmount = (decimal) reader["GrossAmount"],
                            DiscountAmount = (decimal) reader["DiscountAmount"],
                            NetAmount = (decimal) reader["NetAmount"],
                            CustomVendorAccount = (reader["VendorCustomerAccount"] as string)?.Trim(),
                            CustomComment = (reader["InvoiceComments"] as string)?.Trim(),
                            UserDefined1 = (reader["UserDefined1"] as string)?.Trim(),
                            UserDefined2 = (reader["UserDefined2"] as string)?.Trim(),
                            UserDefined3 = (reader["UserDefined3"] as string)?.Trim(),
                            UserDefined4 = (reader["UserDefined4"] as string)?.Trim(),
                            UserDefined5 = (reader["UserDefined5"] as string)?.Trim()
                        };
                        // A blank invoice date becomes today's date. The due date is defaulted
                        // after this line, so it copies the already-filled invoice date; reversing
                        // the two lines would copy a blank.
                        if (string.IsNullOrWhiteSpace(detail.InvoiceDate)) detail.InvoiceDate = DateTime.Today.ToString("yyyy-MM-dd");
                        if (string.IsNullOrWhiteSpace(detail.DueDate)) detail.DueDate = detail.InvoiceDate;
                        // Blank invoice or voucher numbers are replaced with the literal text
                        // "none", so these fields are never blank afterward.
                        if (string.IsNullOrWhiteSpace(detail.InvoiceNumber)) detail.InvoiceNumber = "none";
                        if (string.IsNullOrWhiteSpace(detail.VoucherNumber)) detail.VoucherNumber = "none";
                        
                        // Gross is never left below net: gross 90.00 with net 98.00 becomes gross
                        // 98.00.
                        if (detail.GrossAmount < detail.NetAmount) detail.GrossAmount = detail.NetAmount;

                        yield return detail;
                    }
                    reader.Close();
                }
            }
        }

        /// <summary>
        /// A nonzero count of sys.objects rows with this name and a table-function type code means
        /// the function exists.
        /// </summary>
        private static bool FunctionExists(SqlConnection sqlConnection)
        {
            using (var cmd = sqlConnection.CreateCommand())
            {
                cmd.CommandText = "SELECT COUNT(*) FROM sys.objects WHERE name = '" + CustomTvf + "' AND type in (N'IF', N'TF', N'FT')";
                return (int)cmd.ExecuteScalar() != 0;
            }
        }

        /// <summary>
        /// Without the function, null placeholders keep the column names that GetAllForPayment
        /// reads, so the lookups do not fail.
        /// </summary>
        private static void GetCustomConfig(SqlConnection sqlConnection, out string select, out string join)
        {
            if (FunctionExists(sqlConnection))
            {
                select = ", VendorCustomerAccount = ctvf.VendorCustomerAccount" +
                         ", InvoiceComments = ctvf.InvoiceComments" +
                         ", UserDefined1 = ctvf.UserDefined1, UserDefined2, ctvf.UserDefined2, UserDefined3=ctvf.UserDefined3, UserDefined4 = ctvf.UserDefined4, UserDefined5 = ctvf.UserDefined5" + Environment.NewLine;
                // The left join keeps detail rows that the function does not return, with their
                // custom fields null.
                join = " left join MEEP_QuanoRen_PaymentDetailFields (@PmtRcdId) ctvf on ctvf.MEEP_PmtDtlRcdId = dtl.MEEP_PmtDtlRcdId" + Environment.NewLine;
            }
            else
            {
                select = ", VendorCustomerAccount = null, InvoiceComments = null, UserDefined1 = null, UserDefined2 = null, UserDefined3 = null, UserDefined4 = null, UserDefined5 = null" + Environment.NewLine;
                join = "";
            }
        }
    }
}
