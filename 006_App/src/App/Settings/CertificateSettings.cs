/*
 * Holds a server certificate string that Newtonsoft.Json maps under the "serverCert" key.
 */
using Newtonsoft.Json;

namespace App.Settings
{
    class CertificateSettings
    {
        public CertificateSettings()
        {
        }

        [JsonProperty("serverCert")]
        public string ServerCertificate { get; set; }

    }
}
