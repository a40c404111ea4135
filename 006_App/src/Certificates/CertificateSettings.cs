/*
 * Json.NET model holding one server certificate string under the key "serverCert".
 */
using Newtonsoft.Json;

namespace Certificates
{
	internal class CertificateSettings
	{
		[JsonProperty("serverCert")]
		public string ServerCert { get; set; }
	}
}
