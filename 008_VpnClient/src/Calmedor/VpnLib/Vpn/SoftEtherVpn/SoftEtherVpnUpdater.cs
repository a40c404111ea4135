using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Calmedor.Common;
using Calmedor.Common.Logging;
using ErrorMessages;
using Paths;

namespace Calmedor.VpnLib.Vpn.SoftEtherVpn
{
    /// <summary>
    /// Replaces the bundled SoftEther client with the package the client names: it downloads the package,
    /// checks its SHA-256 against the given hash, unpacks it and copies the files over the bundled ones,
    /// then raises Updated with that hash. One update runs at a time; SoftEther connections wait for it.
    /// </summary>
    public class SoftEtherVpnUpdater
    {
        private static readonly ILogger logger = LoggerFactory.Get(nameof(SoftEtherVpnUpdater));
        private int busy;

        /// <summary>The folder the package is copied into; the bundled client's folder.</summary>
        internal string TargetDirectory { get; set; } = AppPaths.GetDataDirectory();

        public event EventHandler<string> Updated;

        public bool IsUpdateAvailable()
        {
            return Volatile.Read(ref busy) != 0;
        }

        /// <summary>Starts the update in the background; a request made while one runs is dropped.</summary>
        public void BeginUpdate(string url, string hash)
        {
            if (Interlocked.CompareExchange(ref busy, 1, 0) != 0)
            {
                logger.Debug("SoftEther update already running");
                return;
            }

            Task.Run(() =>
            {
                try
                {
                    Install(url, hash);
                    Updated?.Invoke(this, hash);
                }
                catch (Exception ex)
                {
                    if (ex is ReportedException)
                        logger.Error("SoftEther update failed", ex);
                    else
                        logger.ErrorWithSentry("SoftEther update failed", ex);
                }
                finally
                {
                    Volatile.Write(ref busy, 0);
                }
            });
        }

        /// <summary>Runs an update on the calling thread.</summary>
        internal void Update(string url, string hash)
        {
            Volatile.Write(ref busy, 1);
            try
            {
                Install(url, hash);
            }
            finally
            {
                Volatile.Write(ref busy, 0);
            }
        }

        private void Install(string url, string hash)
        {
            string package = Path.GetTempFileName();
            string unpacked = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            try
            {
                using (var client = new WebClient())
                    client.DownloadFile(url, package);

                string actual;
                using (var sha256 = HashHelper.GetSha256())
                using (var stream = File.OpenRead(package))
                    actual = HashHelper.ComputeHash(sha256, stream);
                if (!string.Equals(actual, hash, StringComparison.OrdinalIgnoreCase))
                    throw new ReportedException("SoftEther package hash mismatch: " + actual);

                if (!Unpacker.Unpack(package, unpacked))
                    throw new ReportedException("SoftEther package could not be unpacked");
                new FilesCopier().Copy(unpacked, TargetDirectory, null);
            }
            finally
            {
                IOHelper.SafeDelete(package);
                Try.Catch(() => Directory.Delete(unpacked, true));
            }
        }
    }
}
