using System;

namespace Calmedor.VpnLib
{
    public enum FirewallState
    {
        Disabled,
        Enabled
    }

    /// <summary>
    /// The kill switch the service and the connections call. This piece holds what the connection side
    /// reads: its state, which stays Disabled until the NetFilter rules (VpnFirewall/CallWrappers*.cs, not yet
    /// brought in) are joined to this class, and the failures it reports.
    /// </summary>
    public partial class HideFirewall
    {
        public FirewallState State { get; private set; }

        public event EventHandler OnException;

        /// <summary>Lifts the rules the kill switch holds; with the kill switch off there are none.</summary>
        public void Free()
        {
            State = FirewallState.Disabled;
        }

        public void PrepareSafeConnect(object externAdapters, bool blockEverythingOnFailure, System.Net.IPAddress remote)
        {
            throw new NotSupportedException("The kill switch is not brought in yet.");
        }

        public void ApplySettings(object settings)
        {
            throw new NotSupportedException("The kill switch is not brought in yet.");
        }

        public void ApplyAdapterRule(int adapterIndex, bool limitToAdapter, object settings)
        {
            throw new NotSupportedException("The kill switch is not brought in yet.");
        }
    }
}
