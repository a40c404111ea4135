/*
 * Holds an archive name and its SHA-256 string, bound by Json.NET to the keys "archive" and
 * "sha256".
 */
using Newtonsoft.Json;

namespace Archives
{
	internal class ArchiveInfo
	{
		private string archive;
		private string sha256;
		
		[JsonProperty("archive")]
		public string Archive
		{
			get { return archive; }
			set { archive = value; }
		}
		
		[JsonProperty("sha256")]
		public string Sha256
		{
			get { return sha256; }
			set { sha256 = value; }
		}
	}
}
