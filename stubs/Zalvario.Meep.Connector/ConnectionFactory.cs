// Stands in for the Meep host's library: the host hands these types to its connectors.
using System.Data.SqlClient;

namespace Zalvario.Meep.Connector
{
	public static class ConnectionFactory
	{
		public static SqlConnection GetConnection(string connectionString)
		{
			return new SqlConnection(connectionString);
		}
	}
}
