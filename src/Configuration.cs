/*
 * Holds the payment service settings for one company database and moves them between this object
 * and a configuration table in the system database, which has one row per server and database
 * name. Load reads the row for the connection's current database and decrypts two fields with the
 * cypher stored in the same row. Save replaces that row, encrypting with the same cypher.
 * Reconfigure combines the two steps to apply a partial set of new values.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Data.SqlClient;

namespace Zalvario.Meep.Connector.QuanoRen
{
    internal class Configuration
    {
        /// <summary>
        /// Load replaces this with the cypher code stored in the row, so a later Save encrypts with
        /// the code the row already used; without a Load it keeps this initial instance.
        /// </summary>
        Cryptographer Cryptographer { get; set; } = new Cryptographer(Cryptographer.Code.None);

        public int EnrollmentStatus { get; set; }
        public string BaseUrl { get; set; } = "";
        public string CallType { get; set; } = "";
        public string EnrollmentGuid { get; set; } = "";
        public string OcpApimSubscriptionKey { get; set; } = "YOUR_SUBSCRIPTION_KEY";
        public string Provider { get; set; }
        public CompanyConfiguration Company { get; set; }

        /// <summary>
        /// Company is assigned before the try, so it is never null afterwards, even on failure. Any
        /// exception from reading company details or loading settings is replaced by one fixed
        /// message, and the original error text is lost. When no configuration row exists, Load
        /// leaves the defaults in place and this method still returns true.
        /// </summary>
        public bool GetAndValidateConfiguration(string connectionString, string dbName, out string message)
        {
            Company = new CompanyConfiguration { DatabaseName = dbName };

            try
            {
                using (var conx = ConnectionFactory.GetConnection(connectionString))
                {
                    Company.GetCompanyDetails(conx, dbName);
                    Load(conx);
                }

                message = "";
                return true;
            }
            catch (Exception)
            {
                message = "Unable to access the Zalvario Payment Service configuration. Run table Maintenance to ensure that the configuration table is created and loaded.";
                return false;
            }

        }

        /// <summary>
        /// Loads the current row first, so keys missing from newConfig keep their stored values,
        /// and then overwrites only the five recognized keys; other keys are ignored.
        /// EnrollmentStatus is reset to 0 before saving, whatever value was stored.
        /// </summary>
        public static void Reconfigure(SqlConnection conx, Dictionary<string, string> newConfig)
        {
            var cfg = new Configuration();
            cfg.Load(conx);

            if (newConfig.TryGetValue("EnrollmentGuid", out string guid)) cfg.EnrollmentGuid = guid;
            if (newConfig.TryGetValue("SubscriptionKey", out string key)) cfg.OcpApimSubscriptionKey = key;
            if (newConfig.TryGetValue("Provider", out string prov)) cfg.Provider = prov;
            if (newConfig.TryGetValue("CallType", out string callTp)) cfg.CallType = callTp;
            if (newConfig.TryGetValue("BaseUrl", out string url)) cfg.BaseUrl = url;
            
            cfg.EnrollmentStatus = 0;
            cfg.Save(conx);
        }

        public void Load(SqlConnection conx)
        {
            var dbName = conx.Database;
            var sql = "Select Cypher, EnrollmentGuid, SubscriptionKey, EnrollmentStatus, Provider, CallType, BaseUrl" + Environment.NewLine +
                      "  from " + QuanoRenDeployment.QuanoRenConfigurationTablePath + Environment.NewLine +
                      "   where DatabaseName = @dbName and ServerName = @@SERVERNAME " ;

            using (var cmd = conx.CreateCommand())
            {
                if (conx.State != System.Data.ConnectionState.Open) conx.Open();
                cmd.CommandText = sql;
                cmd.Parameters.AddWithValue("@dbName", dbName);
                using (var rdr = cmd.ExecuteReader())
                {
                    if (rdr.Read())
                    {
                        Cryptographer = new Cryptographer((Cryptographer.Code)(int)rdr["Cypher"]);
                        EnrollmentGuid = Cryptographer.Decrypt((string)rdr["EnrollmentGuid"]);
                        OcpApimSubscriptionKey = Cryptographer.Decrypt((string)rdr["SubscriptionKey"]);
                        EnrollmentStatus = (int)rdr["EnrollmentStatus"];
                        Provider = (string)rdr["Provider"];
                        CallType = (string)rdr["CallType"];
                        BaseUrl = (string)rdr["BaseUrl"];
                    }
                    rdr.Close();
                }
            }
        }

        public bool Save(SqlConnection conx)
        {
            var sql = "delete " + QuanoRenDeployment.QuanoRenConfigurationTablePath + Environment.NewLine +
                      "   where DatabaseName = @dbName and ServerName = @@SERVERNAME " + Environment.NewLine +
                      "insert into " + QuanoRenDeployment.QuanoRenConfigurationTablePath + Environment.NewLine +
                      " (DatabaseName, ServerName, Cypher, EnrollmentGuid, SubscriptionKey, EnrollmentStatus, Provider, CallType, BaseUrl)" + Environment.NewLine +
                      "  values (@dbName, @@SERVERNAME, @Cypher, @EnrollmentGuid, @SubscriptionKey, @EnrollmentStatus, @Provider, @CallType, @BaseUrl)" + Environment.NewLine +
                      " SELECT @@ROWCOUNT" + Environment.NewLine;

            using (var cmd = conx.CreateCommand())
            {
                if (conx.State != System.Data.ConnectionState.Open) conx.Open();
                cmd.CommandText = sql;
                cmd.Parameters.AddWithValue("@dbName", conx.Database);
                cmd.Parameters.AddWithValue("@Cypher", (int)Cryptographer.Cypher);
                cmd.Parameters.AddWithValue("@EnrollmentGuid", Cryptographer.Encrypt(EnrollmentGuid));
                cmd.Parameters.AddWithValue("@SubscriptionKey", Cryptographer.Encrypt(OcpApimSubscriptionKey));
                cmd.Parameters.AddWithValue("@EnrollmentStatus", EnrollmentStatus);
                cmd.Parameters.AddWithValue("@Provider", Provider);
                cmd.Parameters.AddWithValue("@CallType", CallType);
                cmd.Parameters.AddWithValue("@BaseUrl", BaseUrl);

                return (int)cmd.ExecuteScalar() == 1;
            }
        }
    }
}
