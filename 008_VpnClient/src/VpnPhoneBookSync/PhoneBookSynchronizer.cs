using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Calmedor.Common.Logging;
using Calmedor.ComLib;
using Calmedor.VpnLib.Vpn.Ras;
using DotRas;
using ServerProfiles;
using VpnConnections;


namespace VpnPhoneBookSync
{
    /// <summary>Wraps the phonebook object (RasPhoneBook)
    /// to add, remove and enumerate RAS network connections
    /// (also called phone book entries).</summary>
    internal class PhoneBookSynchronizer : IDisposable
    {
        private readonly ILogger _logger;

        /// <summary>Keep a reference to the phonebook instance.</summary>
        private readonly DotRas.RasPhoneBook _phoneBook;

        /// <summary>Create a <see cref="PhoneBookSynchronizer"/> object instance.</summary>
        public PhoneBookSynchronizer(string fileName)
        {
            _logger = LoggerFactory.Get(nameof(PhoneBookSynchronizer));

            if (fileName == null)
                throw new ArgumentNullException("fileName");

            if (!Path.IsPathRooted(fileName))
                throw new ArgumentException("fileName must be an absolute path", "fileName");
            // Used only to check that the folder exists; the file itself may be absent.
            string directory = Path.GetDirectoryName(fileName);
            if (!Directory.Exists(directory))
                throw new DirectoryNotFoundException();

            _phoneBook = new DotRas.RasPhoneBook();
            _phoneBook.Open(fileName);

            // Wait for the phonebook to initialize.
            while (Entries.IsInitializing)
            {
                // Polls every 10 ms with no timeout, so the constructor blocks until the phonebook
                // finishes loading.
                System.Threading.Thread.Sleep(10);
            }

            // Runs on every entry in the file before the constructor returns.
            foreach (VpnConnection connection in EnumerateConnections())
            {
                connection.xZIyVyULTx();
                connection.VqpyBye6V5();
            }
        }

        /// <summary>
        /// Adds a phonebook entry for every supported protocol whose entry is missing from the phonebook.
        /// </summary>
        public void SyncWithProtocols()
        {
            // The names are captured once, so entries added inside the loop below are not in this
            // array.
            var availableConnections =
                Entries.Select(eb => eb.Name).ToArray();

            foreach (VpnProtocol protocol in RasHelper.c6jy0UEmnA())
            {
                string entryName = RasHelper.y6MysfBK0V(protocol);
                // This match is exact and case-sensitive. AddEntry matches ignoring case, so an
                // entry whose name differs only in case is left unchanged there.
                if (availableConnections.Any(name => name == entryName))
                    continue;
                // Passing false means an existing entry is never overwritten during sync.
                AddEntry(entryName, RasHelper.otUyUy3257(protocol), false);
            }
        }

        internal DotRas.RasPhoneBook GetPhoneBook()
        {
            return _phoneBook;
        }

        /// <summary>Adds an entry with the given name for the given server profile.</summary>
        /// <param name="name">The name of the phonebook entry.</param>
        /// <param name="profile">The server profile the entry is created from.</param>
        /// <param name="replaceExisting">Whether an existing entry with the same name
        /// is removed and created again; otherwise it is left as it is.</param>
        private void AddEntry(string name, ServerProfile profile, bool replaceExisting)
        {
            RasEntry existing =
                Entries.FirstOrDefault(
                    e => string.Equals(e.Name, name, StringComparison.CurrentCultureIgnoreCase));

            if (existing != null)
            {
                if (false == replaceExisting)
                    return;

                // The old entry is removed before the new one is built. If creation then fails,
                // the name has no entry at all and only a warning is logged.
                GetPhoneBook().Entries.Remove(existing);
            }

            try
            {
                RasEntry added;
                VpnConnection connection = new VpnConnection(name, profile.q98kKQY8qx(), profile.fbokD3HTeh(), out added);
                // The entry is stored before CbqyDVmn3f runs. If that call throws, the entry stays
                // in the phonebook.
                GetPhoneBook().Entries.Add(added);

                connection.CbqyDVmn3f(profile);
            }
            catch (Exception e)
            {
                // Every exception is swallowed, so callers cannot tell whether the entry was
                // added.
                _logger.Warn("Exception while adding phonebook entry" + e.Message);
            }
        }

        private RasEntryCollection Entries
        {
            get { return GetPhoneBook().Entries; }
        }

        /// <summary>Returns every phonebook entry as a connection.</summary>
        public IEnumerable<VpnConnection> EnumerateConnections()
        {
            // Deferred, so each enumeration wraps the current entries in new VpnConnection
            // objects.
            return Entries.Select(e => new VpnConnection(e));
        }

        /// <summary>Get the connection whose entry uses the strategy of the given protocol.</summary>
        internal VpnConnection FindConnection(VpnProtocol protocol)
        {
            RasVpnStrategy strategy = RasHelper.CKNyvG4FOJ(protocol);
            // Throws InvalidOperationException when no entry uses the strategy. If several entries
            // do, the first one wins.
            RasEntry current =
                Entries.First(e => e.VpnStrategy == strategy);

            return new VpnConnection(current);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                GetPhoneBook().Dispose();
            }
        }
    }
}
