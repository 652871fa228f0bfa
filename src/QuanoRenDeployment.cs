/*
 * Installs the SQL objects the connector needs and applies any pending configuration file.
 * CreateResources first switches to the system database to create the shared configuration table
 * and its company-delete trigger. It then returns to the company database to create triggers and
 * procedures, drop a same-named table there and load configuration. The order matters:
 * LoadConfiguration saves through Configuration, which writes to the system-database table, so
 * that table must already exist.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;

namespace Zalvario.Meep.Connector.QuanoRen
{
    public class QuanoRenDeployment : Deployment, IDeployment
    {
        public static readonly String QuanoRenConfigurationTable = "MEEP_QuanoRenConfiguration";
        /// <summary>
        /// Recomputed on each access from Connector.SystemDatabase, giving a three-part name that
        /// works from any database on the server.
        /// </summary>
        public static String QuanoRenConfigurationTablePath {get => Connector.SystemDatabase +".dbo."+ QuanoRenConfigurationTable;} 

        public static readonly string ConfigFileName = "MeepConfig_QuanoRen";
        public static readonly string GenerateGuids = "MeepGenerateGuids";

        /// <summary>
        /// Setup resource on Dynamics GP
        /// </summary>
        /// <param name="connectionString">Connection string to pass to SQL server</param>
        /// <param name="message">Success message or error message</param>
        /// <returns>true if success</returns>
        public bool CreateResources(String connectionString, out String message)
        {
            // The company database name comes from the connection string's initial catalog and
            // selects which configuration file LoadConfiguration looks for.
            var sqlBuilder = new SqlConnectionStringBuilder(connectionString);
            var dbName = sqlBuilder.InitialCatalog;
            try
            {
                using (var conx = ConnectionFactory.GetConnection(connectionString))
                {
                    conx.Open();
                    var currentDb = conx.Database;
                    conx.ChangeDatabase(Connector.SystemDatabase);
                    CreateTableQuanoRenConfiguration(conx);
                    CreateTriggerCompanyDeleteQuanoRenConfig(conx);
                    conx.ChangeDatabase(currentDb);

                    CreateDefaultTriggerVendorInsert(conx);
                    CreateDefaultTriggerVendorAddressInsert(conx);
                    CreateDefaultTriggerVendorDelete(conx);
                    CreateGenerateUnappliedRecords(conx);
                    CreateProcedureGenerateGuids(conx);
                    // Runs while connected to the company database, so it drops only a table with
                    // the configuration table's name in that database and leaves the
                    // system-database table created above.
                    CleanupOldConfiguration(conx);

                    CreateTableDynamicConfiguration(conx);
                    LoadConfiguration(conx, dbName);
                    LoadGlobalConfiguration(conx, dbName);
                }
                message = "";
                return true;
            }
            catch (Exception exc)
            {
                // A failure skips the remaining steps and returns the exception's message; objects
                // created before the failure stay in place.
                message = exc.Message;
                return false;
            }
        }

        static void CreateTableQuanoRenConfiguration(SqlConnection conx)
        {
            // The primary key on ServerName and DatabaseName allows one row per company database
            // on each server, which matches the delete-then-insert done by Configuration.Save.
            var sql = "Create Table " + QuanoRenConfigurationTable + Environment.NewLine +
                      "( ServerName varchar (100) " + Environment.NewLine +
                      ", DatabaseName char (5) " + Environment.NewLine +
                      ", Cypher int" + Environment.NewLine +
                      ", EnrollmentGuid varchar(100)" + Environment.NewLine +
                      ", SubscriptionKey varchar(100)" + Environment.NewLine +
                      ", EnrollmentStatus int" + Environment.NewLine +
                      ", Provider varchar(100)" + Environment.NewLine +
                      ", CallType varchar(100)" + Environment.NewLine +
                      ", BaseUrl varchar(200)" + Environment.NewLine +
                      ", Primary Key Clustered (ServerName, DatabaseName)"+ Environment.NewLine +
                      ")" + Environment.NewLine;

            CreateTable(conx, QuanoRenConfigurationTable, sql);
        }
        static void CreateTriggerCompanyDeleteQuanoRenConfig(SqlConnection conx)
        {
            // The trigger is created while the system database is current, so the unqualified
            // table name resolves to the shared configuration table there. Deleting rows from
            // SY01500 removes configuration rows for this server whose DatabaseName matches a
            // deleted INTERID.
            var sql = "Create Trigger MEEP_CompanyDeleteQuanoRenConfig" + Environment.NewLine +
            "on dbo.SY01500 after Delete" + Environment.NewLine +
            "as" + Environment.NewLine +
            " delete from dbo." + QuanoRenConfigurationTable + Environment.NewLine +
            " where ServerName = @@SERVERNAME" + Environment.NewLine +
            "  and DatabaseName in (select INTERID from deleted)" + Environment.NewLine;
            CreateTrigger(conx, "MEEP_CompanyDeleteQuanoRenConfig", sql);
        }

        static void LoadConfiguration(SqlConnection conx, string database)
        {
            // Looks for Data/MeepConfig_QuanoRen_<database>.txt next to the executing assembly.
            // The file is deleted only after Reconfigure succeeds, so its settings are applied
            // once; if reading or saving throws, the file stays and is tried again on the next
            // run.
            var currDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var path =  Path.Combine(currDir, "Data", ConfigFileName + "_" + database + ".txt");

            if (File.Exists(path))
            {
                var dict = ReadConfigFile(path);
                Configuration.Reconfigure(conx, dict);
                File.Delete(path);
            }
        }

        void CleanupOldConfiguration(SqlConnection conx)
        {
            var sql = "if Exists (select * from sys.tables where name = '" + QuanoRenConfigurationTable + "') " + Environment.NewLine +
                      "   drop table dbo." + QuanoRenConfigurationTable + " " + Environment.NewLine;            
            
            using (var cmd = conx.CreateCommand())
            {
                if (conx.State != System.Data.ConnectionState.Open) conx.Open();
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
            }
        }

        protected static void CreateProcedureGenerateGuids(SqlConnection conx)
        {
            // Each run gives every payment row and the payment file row for @fileId a new GUID
            // string. Batch.Get runs this before reading, so repeated reads of one file produce
            // different batch and transaction IDs.
            string sql = "CREATE PROCEDURE dbo." + GenerateGuids + " (@fileId int) as" + Environment.NewLine +
                         "update dbo.MEEP_Payment" + Environment.NewLine +
                         "    set MEEP_TransactionIdString = NEWID()" + Environment.NewLine +
                         " WHERE MEEP_PmtFileRcdId = @fileId" + Environment.NewLine +
                         "update dbo.MEEP_PaymentFile" + Environment.NewLine +
                         "    set MEEP_RemoteBatchIdString = NEWID()" + Environment.NewLine +
                         " WHERE MEEP_PmtFileRcdId = @fileId" + Environment.NewLine;
            CreateProcedure(conx, GenerateGuids, sql);
        }
    }
}
