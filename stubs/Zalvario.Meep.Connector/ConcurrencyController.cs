// Stands in for the Meep host's library: the host hands these types to its connectors.
using System.Collections.Generic;

namespace Zalvario.Meep.Connector
{
	/// <summary>
	/// Keys held exclusively within this process.
	/// </summary>
	public static class ConcurrencyController
	{
		private static readonly HashSet<string> Held = new HashSet<string>();

		public static bool GetExclusiveAccess(string key)
		{
			lock (Held) return Held.Add(key);
		}

		public static void ReleaseExclusiveAccess(string key)
		{
			lock (Held) Held.Remove(key);
		}
	}
}
