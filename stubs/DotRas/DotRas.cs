// Stand-in for DotRas, the wrapper of the Windows Remote Access Service (RAS), which no registry here serves
// and which only runs on Windows. It holds only the members Calmedor.VpnLib calls. It plays the RAS service
// plainly: a phonebook is a text file of [entry] sections with key=value lines; a dial on a phonebook entry
// reports its steps through StateChanged, a moment each, and ends with DialCompleted; a connected dial becomes an active
// connection until it is hung up, which the connection watchers report. A dial fails with RAS error 623 when
// the phonebook has no such entry, and with 691 when no user name is given.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using DotRas.Design;

namespace DotRas
{
    public enum RasConnectionState { OpenPort, ConnectDevice, Authenticate, Connected, Disconnected }

    public enum RasVpnStrategy { PptpOnly = 1, L2tpOnly = 3, SstpOnly = 5, Ikev2Only = 7 }

    public enum RasDeviceType { Vpn = 3 }

    public enum RasEntryType { Vpn = 2 }

    public enum RasFramingProtocol { Ppp = 1 }

    public enum RasPreSharedKey { Client, Server, Ddm }

    public sealed class RasHandle
    {
    }

    public sealed class RasDevice
    {
        public string Name { get; private set; }
        public RasDeviceType DeviceType { get; private set; }

        internal static RasDevice Create(string name, RasDeviceType type) => new RasDevice { Name = name, DeviceType = type };

        /// <summary>The VPN miniports a Windows machine offers.</summary>
        public static IEnumerable<RasDevice> GetDevices()
        {
            return new[] { "IKEv2", "SSTP", "L2TP", "PPTP" }.Select(p => Create("WAN Miniport (" + p + ")", RasDeviceType.Vpn)).ToList();
        }
    }

    public sealed class RasEntryOptions
    {
        public bool RemoteDefaultGateway { get; set; }
        public bool RegisterIPWithDns { get; set; }
        public bool UseDnsSuffixForRegistration { get; set; }
        public bool RequireChap { get; set; }
        public bool RequireMSEncryptedPassword { get; set; }
        public bool RequireMSChap { get; set; }
        public bool RequireMSChap2 { get; set; }
        public bool UsePreSharedKey { get; set; }
        public bool ReconnectIfDropped { get; set; }
        public bool SecureClientForMSNet { get; set; }
        public bool SecureFileAndPrint { get; set; }
    }

    public sealed class RasNetworkProtocols
    {
        public bool IPv6 { get; set; }
    }

    public sealed class RasEntry
    {
        internal RasPhoneBook Owner;
        internal string PreSharedKey;

        public RasEntry(string name)
        {
            Name = name;
        }

        public string Name { get; set; }
        public string PhoneNumber { get; set; }
        public RasVpnStrategy VpnStrategy { get; set; }
        public RasDevice Device { get; set; }
        public RasEntryType EntryType { get; set; }
        public RasFramingProtocol FramingProtocol { get; set; }
        public RasEntryOptions Options { get; } = new RasEntryOptions();
        public RasNetworkProtocols NetworkProtocols { get; } = new RasNetworkProtocols();
        public IPAddress DnsAddress { get; set; }
        public IPAddress DnsAddressAlt { get; set; }
        public IPAddress IPv6DnsAddress { get; set; }
        public IPAddress IPv6DnsAddressAlt { get; set; }
        public int RedialCount { get; set; }
        public int RedialPause { get; set; }

        public static RasEntry CreateVpnEntry(string name, string phoneNumber, RasVpnStrategy strategy, RasDevice device)
        {
            return new RasEntry(name) { PhoneNumber = phoneNumber, VpnStrategy = strategy, Device = device, EntryType = RasEntryType.Vpn, FramingProtocol = RasFramingProtocol.Ppp };
        }

        /// <summary>Writes the entry back to its phonebook file.</summary>
        public bool Update()
        {
            if (Owner == null)
                throw new InvalidOperationException("The entry is not in a phonebook.");
            Owner.Save();
            return true;
        }

        public bool UpdateCredentials(RasPreSharedKey key, string value)
        {
            PreSharedKey = value;
            return Update();
        }
    }

    public sealed class RasEntryCollection : RasOwnedCollection<RasEntry>
    {
        private readonly RasPhoneBook owner;

        internal RasEntryCollection(RasPhoneBook owner)
        {
            this.owner = owner;
        }

        public bool IsInitializing { get; internal set; }

        public void Add(RasEntry entry)
        {
            if (Items.Any(e => string.Equals(e.Name, entry.Name, StringComparison.OrdinalIgnoreCase)))
                throw new ArgumentException("An entry with this name already exists.", nameof(entry));
            entry.Owner = owner;
            Items.Add(entry);
            owner.Save();
        }

        public bool Remove(RasEntry entry)
        {
            bool removed = Items.Remove(entry);
            if (removed)
                owner.Save();
            return removed;
        }

        internal void Load(RasEntry entry)
        {
            entry.Owner = owner;
            Items.Add(entry);
        }
    }

    /// <summary>A phonebook file: one [name] section per entry with key=value lines.</summary>
    public sealed class RasPhoneBook : IDisposable
    {
        public RasPhoneBook()
        {
            Entries = new RasEntryCollection(this);
        }

        internal string Path { get; private set; }

        public RasEntryCollection Entries { get; }

        public void Open(string phoneBookPath)
        {
            Path = phoneBookPath;
            Entries.IsInitializing = true;
            RasEntry entry = null;
            foreach (var line in File.Exists(phoneBookPath) ? File.ReadAllLines(phoneBookPath) : new string[0])
            {
                var text = line.Trim();
                if (text.StartsWith("[") && text.EndsWith("]"))
                {
                    entry = new RasEntry(text.Substring(1, text.Length - 2));
                    Entries.Load(entry);
                    continue;
                }
                int eq = text.IndexOf('=');
                if (entry == null || eq < 0)
                    continue;
                Read(entry, text.Substring(0, eq), text.Substring(eq + 1));
            }
            Entries.IsInitializing = false;
        }

        private static void Read(RasEntry entry, string key, string value)
        {
            switch (key)
            {
                case "PhoneNumber": entry.PhoneNumber = value; break;
                case "VpnStrategy": entry.VpnStrategy = (RasVpnStrategy)int.Parse(value); break;
                case "Device": entry.Device = value.Length == 0 ? null : RasDevice.Create(value, RasDeviceType.Vpn); break;
                case "Type": entry.EntryType = (RasEntryType)int.Parse(value); break;
                case "DnsAddress": entry.DnsAddress = value.Length == 0 ? null : IPAddress.Parse(value); break;
                case "DnsAddressAlt": entry.DnsAddressAlt = value.Length == 0 ? null : IPAddress.Parse(value); break;
                case "IPv6DnsAddress": entry.IPv6DnsAddress = value.Length == 0 ? null : IPAddress.Parse(value); break;
                case "IPv6DnsAddressAlt": entry.IPv6DnsAddressAlt = value.Length == 0 ? null : IPAddress.Parse(value); break;
            }
        }

        internal void Save()
        {
            if (Path == null || Entries.IsInitializing)
                return;
            var lines = new List<string>();
            foreach (var e in Entries)
            {
                lines.Add("[" + e.Name + "]");
                lines.Add("PhoneNumber=" + e.PhoneNumber);
                lines.Add("VpnStrategy=" + (int)e.VpnStrategy);
                lines.Add("Device=" + e.Device?.Name);
                lines.Add("Type=" + (int)e.EntryType);
                lines.Add("DnsAddress=" + e.DnsAddress);
                lines.Add("DnsAddressAlt=" + e.DnsAddressAlt);
                lines.Add("IPv6DnsAddress=" + e.IPv6DnsAddress);
                lines.Add("IPv6DnsAddressAlt=" + e.IPv6DnsAddressAlt);
            }
            File.WriteAllLines(Path, lines);
        }

        public void Dispose()
        {
        }
    }

    public sealed class RasConnectionStatus
    {
        public RasConnectionState ConnectionState { get; internal set; }
    }

    public sealed class RasConnectionEventArgs : EventArgs
    {
        public RasConnectionEventArgs(RasConnection connection)
        {
            Connection = connection;
        }

        public RasConnection Connection { get; }
    }

    /// <summary>An active connection of the RAS service.</summary>
    public sealed class RasConnection
    {
        private static readonly List<RasConnection> Active = new List<RasConnection>();
        private readonly RasConnectionStatus status = new RasConnectionStatus { ConnectionState = RasConnectionState.Connected };

        public string EntryName { get; private set; }
        public string PhoneBookPath { get; private set; }
        public RasDevice Device { get; private set; }
        public RasHandle Handle { get; private set; }

        public static IEnumerable<RasConnection> GetActiveConnections()
        {
            lock (Active)
                return Active.ToList();
        }

        public RasConnectionStatus GetConnectionStatus() => status;

        public void HangUp()
        {
            lock (Active)
            {
                if (!Active.Remove(this))
                    return;
            }
            status.ConnectionState = RasConnectionState.Disconnected;
            RasConnectionWatcher.RaiseDisconnected(this);
        }

        internal static RasConnection Open(RasEntry entry, string phoneBookPath, RasHandle handle)
        {
            var connection = new RasConnection { EntryName = entry.Name, PhoneBookPath = phoneBookPath, Device = entry.Device, Handle = handle };
            lock (Active)
                Active.Add(connection);
            return connection;
        }
    }

    public sealed class RasConnectionWatcher : IDisposable
    {
        private static readonly List<RasConnectionWatcher> Watchers = new List<RasConnectionWatcher>();

        public RasConnectionWatcher()
        {
            lock (Watchers)
                Watchers.Add(this);
        }

        public bool EnableRaisingEvents { get; set; }

        public event EventHandler<RasConnectionEventArgs> Disconnected;

        internal static void RaiseDisconnected(RasConnection connection)
        {
            List<RasConnectionWatcher> watchers;
            lock (Watchers)
                watchers = Watchers.Where(w => w.EnableRaisingEvents).ToList();
            foreach (var watcher in watchers)
                watcher.Disconnected?.Invoke(watcher, new RasConnectionEventArgs(connection));
        }

        public void Dispose()
        {
            lock (Watchers)
                Watchers.Remove(this);
        }
    }

    public sealed class StateChangedEventArgs : EventArgs
    {
        public StateChangedEventArgs(RasConnectionState state, int errorCode, string errorMessage)
        {
            State = state;
            ErrorCode = errorCode;
            ErrorMessage = errorMessage;
        }

        public RasConnectionState State { get; }
        public int ErrorCode { get; }
        public string ErrorMessage { get; }
    }

    public sealed class DialCompletedEventArgs : EventArgs
    {
        public DialCompletedEventArgs(RasHandle handle, bool connected)
        {
            Handle = handle;
            Connected = connected;
        }

        public RasHandle Handle { get; }
        public bool Connected { get; }
    }

    /// <summary>
    /// Dials a phonebook entry; the steps and the end are reported on a worker thread, each step after a
    /// moment, as a dial over the network takes.
    /// </summary>
    public sealed class RasDialer : IDisposable
    {
        private const int StepMilliseconds = 100;
        private int disposed;

        public string EntryName { get; set; }
        public string PhoneBookPath { get; set; }
        public NetworkCredential Credentials { get; set; }

        public event EventHandler<StateChangedEventArgs> StateChanged;
        public event EventHandler<DialCompletedEventArgs> DialCompleted;

        public RasHandle DialAsync()
        {
            var book = new RasPhoneBook();
            book.Open(PhoneBookPath);
            var entry = book.Entries.FirstOrDefault(e => e.Name == EntryName);
            var handle = new RasHandle();
            var credentials = Credentials;
            Task.Run(() => Dial(entry, credentials, handle));
            return handle;
        }

        private void Dial(RasEntry entry, NetworkCredential credentials, RasHandle handle)
        {
            Report(RasConnectionState.OpenPort, 0, null);
            if (entry == null)
            {
                Fail(handle, RasConnectionState.OpenPort, 623, "The system could not find the phone book entry for this connection.");
                return;
            }
            Report(RasConnectionState.ConnectDevice, 0, null);
            Report(RasConnectionState.Authenticate, 0, null);
            if (string.IsNullOrEmpty(credentials?.UserName))
            {
                Fail(handle, RasConnectionState.Authenticate, 691, "The remote connection was denied because the user name and password combination you provided is not recognized.");
                return;
            }
            if (Volatile.Read(ref disposed) != 0)
                return;
            var connection = RasConnection.Open(entry, PhoneBookPath, handle);
            Report(RasConnectionState.Connected, 0, null);
            DialCompleted?.Invoke(this, new DialCompletedEventArgs(connection.Handle, true));
        }

        private void Fail(RasHandle handle, RasConnectionState state, int code, string message)
        {
            Report(state, code, message);
            DialCompleted?.Invoke(this, new DialCompletedEventArgs(handle, false));
        }

        private void Report(RasConnectionState state, int code, string message)
        {
            Thread.Sleep(StepMilliseconds);
            if (Volatile.Read(ref disposed) == 0)
                StateChanged?.Invoke(this, new StateChangedEventArgs(state, code, message));
        }

        public void Dispose()
        {
            Interlocked.Exchange(ref disposed, 1);
        }
    }
}

namespace DotRas.Design
{
    public abstract class RasOwnedCollection<TObject> : IEnumerable<TObject>
    {
        protected List<TObject> Items { get; } = new List<TObject>();

        public IEnumerator<TObject> GetEnumerator()
        {
            return Items.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
