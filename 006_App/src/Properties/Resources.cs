using System.IO;

namespace Calmedor.Properties
{
    /// <summary>
    /// The resources the code reads by name. The IP-to-country index data (IP2Location's
    /// multilingual country list) is not in the first commit: Resources/
    /// IP2LOCATION_COUNTRY_MULTILINGUAL.csv.gz ships as an empty list, so look-ups find nothing.
    /// </summary>
    internal static class Resources
    {
        internal static byte[] IP2LOCATION_COUNTRY_MULTILINGUAL_CSV
        {
            get
            {
                using (var stream = typeof(Resources).Assembly.GetManifestResourceStream("IP2LOCATION_COUNTRY_MULTILINGUAL.csv.gz"))
                using (var bytes = new MemoryStream())
                {
                    stream.CopyTo(bytes);
                    return bytes.ToArray();
                }
            }
        }
    }
}
