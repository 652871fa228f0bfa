// Stands in for the Meep host's library: the host hands these types to its connectors.
namespace Zalvario.Meep.Connector
{
	public class Cryptographer
	{
		public enum Code
		{
			None
		}

		public Code Cypher { get; }

		public Cryptographer(Code cypher)
		{
			Cypher = cypher;
		}

		public string Encrypt(string text)
		{
			return text;
		}

		public string Decrypt(string text)
		{
			return text;
		}
	}
}
