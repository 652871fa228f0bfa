// Stands in for the Meep host's library: the host hands these types to its connectors.
using System;
using System.IO;
using System.Linq;

namespace Zalvario.Meep.Connector
{
	public static class Utils
	{
		private static readonly DateTime DexEmptyDate = new DateTime(1900, 1, 1);

		public static string ToFileName(string name)
		{
			var invalid = Path.GetInvalidFileNameChars();
			return new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
		}

		public static string GetInnerMessage(Exception ex)
		{
			while (ex.InnerException != null) ex = ex.InnerException;
			return ex.Message;
		}

		/// <summary>
		/// Splits an absolute http or https URL into its root and the path that API calls go under.
		/// </summary>
		public static bool ParseUrl(string url, out Uri restUri, out string apiPathPrefix)
		{
			restUri = null;
			apiPathPrefix = "";
			if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
				return false;

			restUri = new Uri(uri.GetLeftPart(UriPartial.Authority) + "/");
			apiPathPrefix = uri.AbsolutePath.TrimEnd('/');
			return true;
		}

		/// <summary>
		/// The date in the given format, or "" for GP's empty date.
		/// </summary>
		public static string DexDateToString(DateTime date, string format)
		{
			return date.Date == DexEmptyDate ? "" : date.ToString(format);
		}

		public static DateTime ToDexDate(DateTime? date)
		{
			return date ?? DexEmptyDate;
		}
	}
}
