/*
 * Describes an endpoint by hostname, protocol and an optional TCP flag, each bound to a lowercase
 * JSON key.
 */
using Newtonsoft.Json;

namespace Endpoints
{
	class EndpointSettings
	{
		string hostname;
		string protocol;
		/// <summary>
		/// Nullable, so a missing or null "tcp" value stays distinct from false.
		/// </summary>
		bool? tcp;

		// Properties.
		[JsonProperty("hostname")]
		public string Hostname {
			get { return hostname; }
			set { hostname = value; }
		}
		[JsonProperty("protocol")]
		public string Protocol {
			get { return protocol; }
			set { protocol = value; }
		}
		[JsonProperty("tcp")]
		public bool? Tcp {
			get { return tcp; }
			set { tcp = value; }
		}
	}
}
