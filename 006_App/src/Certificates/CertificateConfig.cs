/*
 * Carries one string, ServerCert, which Json.NET binds to the key "serverCert".
 */
using Newtonsoft.Json;

namespace Certificates
{
	internal class CertificateConfig
	{
		private string serverCert;
		
		[JsonProperty("serverCert")]
		public string ServerCert
		{
			get { return serverCert; }
			set { serverCert = value; }
		}
	}
}
