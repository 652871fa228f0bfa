// Stands in for the Meep host's library: the host hands these types to its connectors.
namespace Zalvario.Meep.Connector
{
	public static class Connector
	{
		/// <summary>
		/// The GP system database.
		/// </summary>
		public static string SystemDatabase { get; set; } = "DYNAMICS";

		/// <summary>
		/// The connector's vendor management, handed in by the host.
		/// </summary>
		public static IVendorManagement VendorManagement { get; set; }
	}
}
