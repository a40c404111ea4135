// Declaration of the Windows Firewall COM interop (the NetFwTypeLib type library of HNetCfg.FwPolicy2 and
// HNetCfg.FWRule), which no registry here serves. Only the members Calmedor.VpnLib's FirewallRuleInstaller calls,
// declared as dispatch interfaces so that each call reaches the COM object by its member name. The COM
// objects exist only on Windows.
using System.Collections;
using System.Runtime.InteropServices;

namespace NetFwTypeLib
{
    public enum NET_FW_RULE_DIRECTION_
    {
        NET_FW_RULE_DIR_IN = 1
    }

    public enum NET_FW_IP_PROTOCOL_
    {
        NET_FW_IP_PROTOCOL_UDP = 17
    }

    public enum NET_FW_ACTION_
    {
        NET_FW_ACTION_ALLOW = 1
    }

    public enum NET_FW_PROFILE_TYPE2_
    {
        NET_FW_PROFILE2_ALL = 0x7FFFFFFF
    }

    [ComImport, Guid("98325047-C671-4174-8D81-DEFCD3F03186"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface INetFwPolicy2
    {
        int CurrentProfileTypes { get; }

        INetFwRules Rules { get; }
    }

    [ComImport, Guid("9C4C6277-5027-441E-AFAE-CA1F542DA009"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface INetFwRules : IEnumerable
    {
        [DispId(-4)]
        new IEnumerator GetEnumerator();

        void Add(INetFwRule rule);
    }

    [ComImport, Guid("AF230D27-BABA-4E42-ACED-F524F22CFCE2"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface INetFwRule
    {
        string Name { get; set; }

        string Description { get; set; }

        int Protocol { get; set; }

        string RemoteAddresses { get; set; }

        string RemotePorts { get; set; }

        NET_FW_RULE_DIRECTION_ Direction { get; set; }

        bool Enabled { get; set; }

        int Profiles { get; set; }

        NET_FW_ACTION_ Action { get; set; }
    }
}
