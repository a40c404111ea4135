/*
 * Wraps one IntRange of ports, which Json.NET reads from the key "port".
 */
using Newtonsoft.Json;
using Ranges;

namespace Networking
{
	internal class PortOptions
	{
		private IntRange port;
		
		[JsonProperty("port")]
		public IntRange Port
		{
			get { return port; }
			set { port = value; }
		}
	}
}
