/*
 * Maps the archive and sha256 keys of a JSON object onto two string properties through
 * Newtonsoft.Json. The properties store the values as given, without checking the link or the hash
 * format.
 */
namespace UpdateModels
{
    using Newtonsoft.Json;

    internal class UpdatePackage
    {
        private string archive;
        private string sha256;

        [JsonProperty("archive")]
        public string ArchiveLink {
            get
            {
                return archive;
            }
            set
            {
                archive = value;
            }
        }

        [JsonProperty("sha256")]
        public string Sha256Hash {
            get
            {
                return sha256;
            }
            set
            {
                sha256 = value;
            }
        }
    }
}
