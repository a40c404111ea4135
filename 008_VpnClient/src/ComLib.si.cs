/*
 * Builds and configures a Windows RAS VPN phonebook entry through DotRas, alongside a plain holder
 * for per-connection VPN values. RasEntryAdapter wraps one RasEntry and writes DNS,
 * authentication, security and device options onto it. ApplyConnectionSettings is the main path:
 * it sets redial, protocol and authentication, then security, then device settings. Only the final
 * Update call inside ApplyDeviceSettings persists the entry.
 */
using Calmedor.Common;
using Calmedor.ComLib;
using Microsoft.Win32;
using System;
using System.Net;
using Calmedor.VpnLib.Vpn.Ras;
using DotRas;

/// <summary>
/// Value holder whose getters return exactly what the paired setters stored, with no validation or
/// copying; each accessor pair reads and writes the single field it names, so GetUsername returns
/// the value held in _host and GetPassword the value held in _url.
/// </summary>
internal class VpnConnectionSettings
{
    private string _host;
    private string _url;
    private Calmedor.ComLib.VpnProtocol _protocol;
    private System.Net.IPAddress[] _dns;
    private System.Net.IPAddress[] _dnsJustConnected;
    private Calmedor.ComLib.SplitTunnelMode _splitTunnelMode;
    private Calmedor.ComLib.IKEv2Configuration _ikev2cfg;

    public System.String GetUsername()
    {
        return this._host;
    }
    public void SetUsername(System.String value)
    {
        this._host = value;
    }
    public System.String GetPassword()
    {
        return this._url;
    }
    public void SetPassword(System.String value)
    {
        this._url = value;
    }
    public Calmedor.ComLib.VpnProtocol GetProtocol()
    {
        return this._protocol;
    }
    public void SetProtocol(Calmedor.ComLib.VpnProtocol value)
    {
        this._protocol = value;
    }
    public System.Net.IPAddress[] GetDnsServers()
    {
        return this._dns;
    }
    public void SetDnsServers(System.Net.IPAddress[] value)
    {
        this._dns = value;
    }
    public System.Net.IPAddress[] GetBackupDnsServers()
    {
        return this._dnsJustConnected;
    }
    public void SetBackupDnsServers(System.Net.IPAddress[] value)
    {
        this._dnsJustConnected = value;
    }
    public Calmedor.ComLib.SplitTunnelMode GetSplitTunnel()
    {
        return this._splitTunnelMode;
    }
    public void SetSplitTunnel(Calmedor.ComLib.SplitTunnelMode value)
    {
        this._splitTunnelMode = value;
    }
    public Calmedor.ComLib.IKEv2Configuration GetIKEv2Settings()
    {
        return this._ikev2cfg;
    }
    public void SetIKEv2Settings(Calmedor.ComLib.IKEv2Configuration value)
    {
        this._ikev2cfg = value;
    }
}

/// <summary>
/// Adapter over a single RasEntry that holds the entry as object and casts it back on every access.
/// </summary>
internal class RasEntryAdapter
{
    /// <summary>
    /// Always holds a RasEntry, because both constructors assign one, so the casts in every member
    /// succeed.
    /// </summary>
    private readonly System.Object _obj;

    internal RasEntryAdapter(DotRas.RasEntry entry)
    {
        this._obj = entry;
    }

    /// <summary>
    /// Creates a new VPN entry whose strategy and device are both chosen from the protocol, and
    /// hands the same instance back through rasEntry.
    /// </summary>
    internal RasEntryAdapter(System.String host, System.String name, Calmedor.ComLib.VpnProtocol protocol, out DotRas.RasEntry rasEntry)
    {
        this._obj = DotRas.RasEntry.CreateVpnEntry(host, name, Calmedor.VpnLib.Vpn.Ras.RasHelper.GetVpnStrategy(protocol), (DotRas.RasDevice)Calmedor.VpnLib.Vpn.Ras.RasHelper.GetDevice(protocol));
        rasEntry = (DotRas.RasEntry)this._obj;
    }

    /// <summary>
    /// Always returns a two-element array of primary then alternate address, and either element may
    /// be null.
    /// </summary>
    internal System.Net.IPAddress[] GetDnsServers()
    {
        return new System.Net.IPAddress[] { ((DotRas.RasEntry)this._obj).DnsAddress, ((DotRas.RasEntry)this._obj).DnsAddressAlt };
    }
    internal System.Net.IPAddress[] GetIPv6DnsServers()
    {
        return new System.Net.IPAddress[] { ((DotRas.RasEntry)this._obj).IPv6DnsAddress, ((DotRas.RasEntry)this._obj).IPv6DnsAddressAlt };
    }
    public System.String GetName()
    {
        return ((DotRas.RasEntry)this._obj).Name;
    }
    /// <summary>
    /// Derives the protocol from the entry's VpnStrategy, so it reflects whatever strategy was last
    /// written to the entry.
    /// </summary>
    internal Calmedor.ComLib.VpnProtocol GetProtocol()
    {
        return Calmedor.VpnLib.Vpn.Ras.RasHelper.GetVpnProtocol(((DotRas.RasEntry)this._obj).VpnStrategy);
    }
    internal DotRas.RasEntry GetEntry()
    {
        return (DotRas.RasEntry)this._obj;
    }
    public void SetPhoneNumber(System.String value)
    {
        ((DotRas.RasEntry)this._obj).PhoneNumber = value;
    }
    public void SetRemoteDefaultGateway(System.Boolean value)
    {
        ((DotRas.RasEntry)this._obj).Options.RemoteDefaultGateway = value;
    }
    /// <summary>
    /// Writes IPv4 addresses from value and IPv6 addresses from newValue; for each array only the
    /// first two elements are used, so {A,B,C} stores A and B and drops C, while {A} stores A with
    /// a null alternate.
    /// </summary>
    public void SetDnsServers(System.Net.IPAddress[] value, System.Net.IPAddress[] newValue)
    {
        if (value.IsEmptyOrWithNulls())
        {
            ((DotRas.RasEntry)this._obj).DnsAddress = null;
            ((DotRas.RasEntry)this._obj).DnsAddressAlt = null;
        }
        else
        {
            ((DotRas.RasEntry)this._obj).DnsAddress = value[0];
            ((DotRas.RasEntry)this._obj).DnsAddressAlt = value.Length >= 2 ? value[1] : null;
        }

        // As with the IPv4 branch, an array judged empty or holding nulls clears both IPv6 slots
        // instead of writing partial data.
        if (newValue.IsEmptyOrWithNulls())
        {
            ((DotRas.RasEntry)this._obj).IPv6DnsAddress = null;
            ((DotRas.RasEntry)this._obj).IPv6DnsAddressAlt = null;
        }
        else
        {
            ((DotRas.RasEntry)this._obj).IPv6DnsAddress = newValue[0];
            ((DotRas.RasEntry)this._obj).IPv6DnsAddressAlt = newValue.Length >= 2 ? newValue[1] : null;
        }

        ((DotRas.RasEntry)this._obj).Options.RegisterIPWithDns = true;
        ((DotRas.RasEntry)this._obj).Options.UseDnsSuffixForRegistration = false;
    }
    /// <summary>
    /// Copies the four CHAP/MS-CHAP requirement flags from the source, then applies a pre-shared
    /// key unless the type is None.
    /// </summary>
    private void ApplyAuthentication(AuthenticationSource authParm)
    {
        DotRas.RasEntryOptions options = ((DotRas.RasEntry)this._obj).Options;
        options.RequireChap = authParm.GetRequireChap();
        options.RequireMSEncryptedPassword = authParm.GetRequireMSEncryptedPassword();
        options.RequireMSChap = authParm.GetRequireMSChap();
        options.RequireMSChap2 = authParm.GetRequireMSChap2();

        AuthenticationType type = authParm.GetAuthenticationType();
        // With no authentication type the flags above stay applied, but UsePreSharedKey is left
        // untouched and no credentials are written.
        if (type == AuthenticationType.None)
        {
            return;
        }

        // Client is the default key, used for any type other than ServerPreSharedKey or
        // DdmPreSharedKey.
        DotRas.RasPreSharedKey key = DotRas.RasPreSharedKey.Client;
        if (type == AuthenticationType.ServerPreSharedKey)
        {
            key = DotRas.RasPreSharedKey.Server;
        }
        else if (type == AuthenticationType.DdmPreSharedKey)
        {
            key = DotRas.RasPreSharedKey.Ddm;
        }

        options.UsePreSharedKey = true;
        ((DotRas.RasEntry)this._obj).UpdateCredentials(key, authParm.GetPassword());
    }
    /// <summary>
    /// VpnStrategy is set before the Apply calls, so GetProtocol inside ApplyDeviceSettings sees
    /// the new protocol when it picks a fallback device.
    /// </summary>
    internal void ApplyConnectionSettings(ConnectionSettings param)
    {
        ((DotRas.RasEntry)this._obj).RedialCount = param.GetRedialCount();
        ((DotRas.RasEntry)this._obj).RedialPause = param.GetRedialPause();
        ((DotRas.RasEntry)this._obj).VpnStrategy = Calmedor.VpnLib.Vpn.Ras.RasHelper.GetVpnStrategy(param.GetVpnProtocol());
        ((DotRas.RasEntry)this._obj).Options.ReconnectIfDropped = false;
        // Must stay before ApplyDeviceSettings, whose Update call persists the options set here
        // and in ApplySecurityOptions.
        ApplyAuthentication((AuthenticationSource)param.GetAuthentication());
        ApplySecurityOptions();
        ApplyDeviceSettings();
    }
    public void ApplySecurityOptions()
    {
        ((DotRas.RasEntry)this._obj).Options.SecureClientForMSNet = true;
        ((DotRas.RasEntry)this._obj).Options.SecureFileAndPrint = true;
        ((DotRas.RasEntry)this._obj).NetworkProtocols.IPv6 = true;
    }
    /// <summary>
    /// Forces the entry type to VPN and PPP framing, then persists the entry with Update.
    /// </summary>
    public void ApplyDeviceSettings()
    {
        ((DotRas.RasEntry)this._obj).EntryType = DotRas.RasEntryType.Vpn;

        DotRas.RasDevice device = ((DotRas.RasEntry)this._obj).Device;
        System.String deviceName = device != null ? device.Name : null;
        // A null device and a device with an empty name are treated alike: both get the device
        // matching the entry's current protocol.
        if (string.IsNullOrEmpty(deviceName))
        {
            ((DotRas.RasEntry)this._obj).Device = (DotRas.RasDevice)Calmedor.VpnLib.Vpn.Ras.RasHelper.GetDevice(GetProtocol());
        }

        ((DotRas.RasEntry)this._obj).FramingProtocol = DotRas.RasFramingProtocol.Ppp;
        ((DotRas.RasEntry)this._obj).Update();
    }
}
