using System;
using System.Data.SqlClient;

/// <summary>
/// Definition of Vendor managment interface for PS (Zalvario premium).
/// </summary>
namespace Zalvario.Meep.Connector.QuanoRen
{
    /// <summary>
    /// Manage Vendor profile and enrollment status.
    /// </summary>
    class VendorManagement : IVendorManagement
    {
        /// <summary>
        /// In PS premium all new vendors are finished enrolled when created.
        /// This is imported directly from the GP database.
        /// </summary>
        /// <param name="connectionString">Db connection string.</param>
        /// <param name="company">Target Company configuration.</param>
        /// <param name="message">Returned error message.</param>
        /// <param name="changesOnly">Ignored, no enrollment files generated in this implementation.</param>
        /// <returns></returns>
        public bool ImportPendingEnrollments(string connectionString, CompanyConfiguration company, bool changesOnly, out string message)
        {
            try
            {
                // Vendors already in MEEP_VendorEnrollment under any configuration are skipped, so
                // rerunning adds no duplicates and changes no existing rows. Converting getdate()
                // through style 101 and back drops the time, leaving midnight of today.
                var sqlStatement =
                    "insert into dbo.MEEP_VendorEnrollment (MEEP_ConfigurationId, VENDORID, MEEP_EnrollmentStatus, MEEP_StatusDate, MEEP_VendorVcardLimit, MEEP_Suspended )" + Environment.NewLine +
                    "select MEEP_ConfigurationId = @ConfigId" + Environment.NewLine +
                    "     , VENDORID" + Environment.NewLine +
                    "	 , MEEP_EnrollmentStatus = @NewStatus" + Environment.NewLine +
                    "	 , MEEP_StatusDate = convert (datetime, convert (varchar, getdate(), 101), 101)" + Environment.NewLine +
                    "	 , MEEP_VendorVcardLimit = 0" + Environment.NewLine +
                    "	 , MEEP_Suspended = 0" + Environment.NewLine +
                    "from dbo.PM00200 vnd" + Environment.NewLine +
                    "where vnd.VENDORID not in (select VENDORID from dbo.MEEP_VendorEnrollment)" + Environment.NewLine;
                using (var conx = ConnectionFactory.GetConnection(connectionString))
                {
                    using (var command = conx.CreateCommand())
                    {
                        conx.Open();
                        // ChangeDatabase needs an open connection, so it must follow Open.
                        conx.ChangeDatabase(company.DatabaseName);
                        command.CommandText = sqlStatement;
                        command.Parameters.AddWithValue("@ConfigId", company.ConfigId);
                        command.Parameters.AddWithValue("@NewStatus", 2);
                        command.ExecuteNonQuery();
                    }
                }
                message = "";
                return true;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// The arguments are passed through unchanged.
        /// </summary>
        public bool GenerateMasterFile(string connectionString, string dbName, bool changesOnly, out string errorMessage)
        {
            return VendorEnrollment.ImportPendingEnrollments(connectionString, dbName, changesOnly, out errorMessage);
        }
    }
}
