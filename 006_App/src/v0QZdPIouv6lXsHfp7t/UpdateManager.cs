/*
 * Gives the shape of a JSON document that Newtonsoft.Json can fill by key: a version string, a
 * changelog URL, arrays of deprecated versions, install entries and update entries, and
 * certificate signee and issuer strings. It holds no logic of its own.
 */
using System;
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace v0QZdPIouv6lXsHfp7t
{
    class UpdateManager
    {
        [JsonProperty("version")]
        public string Version { get; set; }

        [JsonProperty("changelog")]
        public string ChangeLogUrl { get; set; }

        [JsonProperty("deprecated_versions")]
        public string[] DeprecatedVersions { get; set; }

        [JsonProperty("install")]
        public string[] Install { get; set; }

        [JsonProperty("update")]
        public string[] Update { get; set; }

        [JsonProperty("certsignee")]
        public string CertSignee { get; set; }

        [JsonProperty("certissuer")]
        public string CertIssuer { get; set; }
    }
}
