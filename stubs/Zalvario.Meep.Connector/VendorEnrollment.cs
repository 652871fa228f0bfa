// Stands in for the Meep host's library: the host hands these types to its connectors.
using System;

namespace Zalvario.Meep.Connector
{
	public static class VendorEnrollment
	{
		/// <summary>
		/// Loads the company's configuration and hands it to the connector's vendor management.
		/// </summary>
		public static bool ImportPendingEnrollments(string connectionString, string dbName, bool changesOnly, out string errorMessage)
		{
			var company = new CompanyConfiguration { DatabaseName = dbName };
			try
			{
				using (var conx = ConnectionFactory.GetConnection(connectionString))
				{
					company.GetCompanyDetails(conx, dbName);
				}
			}
			catch (Exception ex)
			{
				errorMessage = ex.Message;
				return false;
			}

			return Connector.VendorManagement.ImportPendingEnrollments(connectionString, company, changesOnly, out errorMessage);
		}
	}
}
