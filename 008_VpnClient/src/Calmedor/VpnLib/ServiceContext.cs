using System;
using System.Threading;
using Calmedor.VpnLib.Vpn;
using Calmedor.VpnLib.Vpn.SoftEtherVpn;

namespace Calmedor.VpnLib
{
    /// <summary>
    /// The engine's hub for one user of the service: the settings that user's client sends, the kill switch,
    /// the SoftEther updater and the watcher of outside adapter changes, shared by every connection it creates.
    /// </summary>
    public class ServiceContext
    {
        private static ServiceContext instance;

        public ServiceContext()
        {
            Configuration = new Settings.Configuration();
            HideFirewall = new HideFirewall(Configuration, Configuration.DnsLeakProtection);
            SoftEtherVpnUpdater = new SoftEtherVpnUpdater();
            ExternAdapterChangeHandler = new ExternAdapterChangeHandler(Configuration);
            Interlocked.CompareExchange(ref instance, this, null);
        }

        /// <summary>The first context made in this process, made on first use when there is none.</summary>
        public static ServiceContext Instance => instance ?? new ServiceContext();

        public Settings.Configuration Configuration { get; }

        public HideFirewall HideFirewall { get; }

        public SoftEtherVpnUpdater SoftEtherVpnUpdater { get; }

        public ExternAdapterChangeHandler ExternAdapterChangeHandler { get; }

        public Connection CreateConnection()
        {
            return new Connection(this);
        }

        /// <summary>
        /// Runs once for each user's context, when its settings folder is known: applies the settings the user's
        /// client stored last and gives adapters whose DNS servers a session left changed their own servers back.
        /// </summary>
        public void RunOnInit()
        {
            Configuration.LoadSettings();
            Configuration.DnsLeakProtection.RepairBackups(Configuration.Backup.NetworkAdaptersBackup);
        }

        /// <summary>Lifts whatever the kill switch holds, as the service stops.</summary>
        public void FreeFirewall()
        {
            HideFirewall.Free();
        }
    }
}
