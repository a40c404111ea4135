/*
 * Describes a release: a version, a change-log link, lists of deprecated versions and of install,
 * update and update-first entries, and the names of the certificate signee and issuer. Json.NET
 * maps each property by the key in its JsonProperty attribute, so the input must use those keys
 * rather than the C# names.
 */
using Newtonsoft.Json;

namespace Releases
{
	internal class ReleaseInfo
	{
		private string version;
		private string changeLogUrl;
		private string[] deprecatedVersions;
		private string[] install;
		private string[] update;
		private string[] updateFirst;
		private string certSignee;
		private string certIssuer;
		
		[JsonProperty("version")]
		public string Version
		{
			get { return version; }
			set { version = value; }
		}
		
		/// <summary>
		/// The JSON key here is "changelog", not the property name.
		/// </summary>
		[JsonProperty("changelog")]
		public string ChangeLogUrl
		{
			get { return changeLogUrl; }
			set { changeLogUrl = value; }
		}
		
		[JsonProperty("deprecated_versions")]
		public string[] DeprecatedVersions
		{
			get { return deprecatedVersions; }
			set { deprecatedVersions = value; }
		}
		
		[JsonProperty("install")]
		public string[] Install
		{
			get { return install; }
			set { install = value; }
		}
		
		[JsonProperty("update")]
		public string[] Update
		{
			get { return update; }
			set { update = value; }
		}
		
		[JsonProperty("updateFirst")]
		public string[] UpdateFirst
		{
			get { return updateFirst; }
			set { updateFirst = value; }
		}
		
		/// <summary>
		/// These keys are all lower case, "certsignee" and "certissuer", unlike the mixed-case
		/// "updateFirst".
		/// </summary>
		[JsonProperty("certsignee")]
		public string CertSignee
		{
			get { return certSignee; }
			set { certSignee = value; }
		}
		
		[JsonProperty("certissuer")]
		public string CertIssuer
		{
			get { return certIssuer; }
			set { certIssuer = value; }
		}
	}
}
