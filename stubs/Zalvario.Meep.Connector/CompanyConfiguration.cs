// Stands in for the Meep host's library: the host hands these types to its connectors.
using System;
using System.Data;
using System.Data.SqlClient;

namespace Zalvario.Meep.Connector
{
	public class CompanyConfiguration
	{
		public static string GpUser => Environment.UserName;

		public string DatabaseName { get; set; }
		public string ConfigId { get; set; }
		public string OutPathPaymentFile { get; set; }
		public string InPathProcessedFiles { get; set; }
		public string FunctionalCurrencyCode { get; set; }

		public void GetCompanyDetails(SqlConnection conx, string dbName)
		{
			var sql = "select MEEP_ConfigurationId, MEEP_OutPathPaymentFile, MEEP_InPathProcessedFiles, MEEP_FunctionalCurrency" + Environment.NewLine +
					  "  from " + dbName + ".dbo.MEEP_Configuration_SETP" + Environment.NewLine;

			using (var cmd = conx.CreateCommand())
			{
				if (conx.State != ConnectionState.Open) conx.Open();
				cmd.CommandText = sql;
				using (var rdr = cmd.ExecuteReader())
				{
					if (rdr.Read())
					{
						DatabaseName = dbName;
						ConfigId = rdr["MEEP_ConfigurationId"].ToString().Trim();
						OutPathPaymentFile = ((string)rdr["MEEP_OutPathPaymentFile"]).Trim();
						InPathProcessedFiles = ((string)rdr["MEEP_InPathProcessedFiles"]).Trim();
						FunctionalCurrencyCode = ((string)rdr["MEEP_FunctionalCurrency"]).Trim();
					}
					rdr.Close();
				}
			}
		}
	}
}
