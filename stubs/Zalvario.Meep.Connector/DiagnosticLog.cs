// Stands in for the Meep host's library: the host hands these types to its connectors.
using System;

namespace Zalvario.Meep.Connector
{
	public class DiagnosticLog
	{
		public string CreatedUser { get; set; }
		public string IncidentOrigin { get; set; }
		public int IncidentCode { get; set; }
		public string IncidentText { get; set; }

		public void Log()
		{
			Console.Error.WriteLine($"{DateTime.Now:s} {CreatedUser} {IncidentOrigin} {IncidentCode}: {IncidentText}");
		}
	}
}
