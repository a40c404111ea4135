using System;
using System.IO;
using System.Linq;

namespace Calmedor.VpnLib.Helpers
{
    /// <summary>Adds and removes the service's own lines of the system hosts file; each carries a marker.</summary>
    internal class HostsFileEditor
    {
        private const string Marker = "# vpn-service";

        private static readonly string Path = System.IO.Path.Combine(Environment.SystemDirectory, "drivers", "etc", "hosts");

        public void Add(string ip, string host)
        {
            Delete(host);
            File.AppendAllLines(Path, new[] { ip + " " + host + " " + Marker });
        }

        public void Delete(string host)
        {
            Keep(line => !(IsOwn(line) && line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).ElementAtOrDefault(1) == host));
        }

        public void DeleteAll()
        {
            Keep(line => !IsOwn(line));
        }

        private static bool IsOwn(string line) => line.TrimEnd().EndsWith(Marker, StringComparison.Ordinal);

        private void Keep(Func<string, bool> keep)
        {
            if (!File.Exists(Path))
                return;
            var lines = File.ReadAllLines(Path);
            var kept = lines.Where(keep).ToArray();
            if (kept.Length != lines.Length)
                File.WriteAllLines(Path, kept);
        }
    }
}
