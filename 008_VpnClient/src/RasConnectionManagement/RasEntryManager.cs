/*
 * Opens a RAS phone book at an absolute path, waits for its entries to load, then applies secure
 * defaults and device settings to each existing entry. SyncEntries adds an entry for every
 * RasHelper profile whose decorated name is missing and leaves existing ones untouched. Callers
 * can enumerate entries as RasEntryWrapper objects, find one by VPN protocol, or use the phone
 * book directly. Disposing the manager disposes the phone book.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DotRas;
using DotRas.Design;
using Calmedor.Common.Logging;
using Calmedor.ComLib;
using Calmedor.VpnLib;
using Calmedor.VpnLib.Vpn.Ras;
using Networking;
using VpnConnectionSetup;

namespace RasConnectionManagement
{
    internal class RasEntryManager : IDisposable
    {
        // log
        private readonly ILogger _log = LoggerFactory.Get("calmedor.VpnLib.Vpn.Ras.RasService");
        private readonly RasPhoneBook _pbkRasCalmeDor;

        public RasEntryManager(string pbkPath)
        {
            if (pbkPath == null)
                throw new ArgumentNullException("pbkPath");

            // Only rooted paths are accepted, and their directory must already exist.
            if (Path.IsPathRooted(pbkPath))
            {
                var phoneBookPath = Path.GetDirectoryName(pbkPath);
                if (!Directory.Exists(phoneBookPath))
                    throw new DirectoryNotFoundException();
            }
            else
                throw new ArgumentException("Must be absolute path", "pbkPath");

            _pbkRasCalmeDor = new RasPhoneBook();
            _pbkRasCalmeDor.Open(pbkPath);
            // Polls every 10 ms until the collection finishes loading, with no timeout.
            while (Entries.IsInitializing)
            {
                Thread.Sleep(10);
            }
            foreach (var entry in EnumerateConnections())
            {
                entry.EnableSecureDefaults();
                entry.ApplyDeviceSettings();
            }
        }

        public void SyncEntries()
        {
            // Names are taken once, before the loop; this check is exact and case-sensitive, while
            // AddRasEntry also skips names that differ only in case.
            var names = Entries.Select(entry => entry.Name).ToArray();
            foreach (var profile in RasHelper.EnumProfiles())
            {
                var profileName = RasHelper.DecorateEntryName(profile);
                if (!names.Any(name => name == profileName))
                    AddRasEntry(profileName, RasHelper.GetConnectionSettings(profile), false);
            }
        }

        internal RasPhoneBook GetPhoneBook()
        {
            return _pbkRasCalmeDor;
        }

        private void AddRasEntry(string vpnName, ConnectionSettings settings, bool replace)
        {
            // Matches names case-insensitively under the current culture; with replace false, an
            // existing entry is kept and nothing is added.
            var entry = Entries.FirstOrDefault(e => string.Equals(e.Name, vpnName, StringComparison.CurrentCultureIgnoreCase));
            if (entry != null)
            {
                if (!replace)
                    return;

                _pbkRasCalmeDor.Entries.Remove(entry);
            }

            try
            {
                RasEntry newEntry;
                var wrapper = new RasEntryWrapper(vpnName, settings.Address(), settings.Protocol(), out newEntry);
                // The entry joins the phone book before its dial settings are applied.
                _pbkRasCalmeDor.Entries.Add(newEntry);
                wrapper.ApplyDialSettings(settings);
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed; under replace, a removed old entry stays
                // removed.
                _log.Warn(Resources.VPN_EXCEPTION + ex.Message);
            }
        }

        private RasEntryCollection Entries => _pbkRasCalmeDor.Entries;

        public IEnumerable<RasEntryWrapper> EnumerateConnections()
        {
            return Entries.Select(e => new RasEntryWrapper(e));
        }

        internal RasEntryWrapper FindEntry(VpnProtocol protocol)
        {
            var strategy = RasHelper.GetVpnStrategy(protocol);
            // First throws InvalidOperationException when no entry uses the protocol's strategy.
            return new RasEntryWrapper(Entries.First(e => e.VpnStrategy == strategy));
        }

        #region IDisposable Members

        /// <summary>
        /// Releases the phone book.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Releases the phone book when called from user code.
        /// </summary>
        /// <param name="disposing">
        /// true if the method has been called directly or indirectly by a user's code; otherwise false.
        /// </param>
        protected virtual void Dispose(bool disposing)
        {
            // The phone book is released only when disposing is true.
            if (disposing)
            {
                _pbkRasCalmeDor.Dispose();
            }
        }

        #endregion
    }
}
