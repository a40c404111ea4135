/*
 * Finds the network adapter that carries traffic to a given host, and re-initialises adapters
 * whenever a network change is detected. The lookup first asks the native routing table for the
 * best interface toward the resolved address. Only when that reports the network unreachable does
 * it connect a TCP socket and match the socket's local address against the interfaces that are up.
 */
namespace VpnRouting
{
#region using

using System;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Calmedor.Common;
using Calmedor.Common.Logging;
using Calmedor.VpnLib.Settings;

using ResourceStrings;

#endregion

/// <summary>
///   Determines the adapter used to reach a destination and handles changes to the network connections by monitoring network change events.
/// </summary>
internal partial class RouteManager
{
#region Fields

private const int ErrorNetworkUnreachable = 1231;

private readonly Configuration _config;

private readonly ILogger _logger;

private long _lastInitTimestamp;

private object _adapterState;

#endregion

#region Constructors and Destructors

/// <summary>
///   Initializes a new instance of the <see cref="RouteManager" /> class.
/// </summary>
internal RouteManager(Configuration c)
{
    this._config = c;
    this._logger = new Logger(LookupString(390), LookupString(56));
    var updater = new NetworkChangeDetector();
    // Each detected change re-runs InitAdapters with a null first argument and a looked-up string.
    updater.NetworkChanged += (o, args) => this.InitAdapters(null, LookupString(950));
    updater.StartMonitoring();
}

#endregion

#region Methods

private AdapterBinding GetAdapterForTarget(string destinationHost)
{
    var ipAddress = NetworkHelper.ResolveHostAsync(destinationHost).Result;
    uint ipaddr = AddressConverter.IpAddressToUint(ipAddress);
    int interfaceIndex;
    int getBestInterfaceResult = NativeRouting.GetBestInterface(ref ipaddr, out interfaceIndex);
    // Zero means the native query found a route, so its index is used directly.
    if (getBestInterfaceResult == 0)
        return new AdapterBinding(interfaceIndex);

    using (var logger = this._logger.GetSubLogger(LookupString(504)))
    {
        logger.Error(string.Format(LookupString(546), getBestInterfaceResult), (Exception)null);

        if (getBestInterfaceResult == ErrorNetworkUnreachable)
        {
            logger.Debug(LookupString(636));
            // A positive index means the probe connection on port 443 succeeded and its local
            // address belongs to an up interface.
            interfaceIndex = GetV4IndexTCP(destinationHost, 443);
            if (interfaceIndex > 0)
            {
                logger.Debug(string.Format(LookupString(706), interfaceIndex));
                return new AdapterBinding(interfaceIndex);
            }
        }
    }

    // Reached for any other error code, or when the fallback returned 0. The native code becomes
    // the exception's error code.
    throw new Win32Exception(getBestInterfaceResult);
}

/// <summary>
/// Returns 0 instead of throwing when the connection fails, the socket is not connected or no up
/// interface owns the local address, so callers must treat 0 as not found.
/// </summary>
private static int GetV4IndexTCP(string destinationHost, int destinationPort = 443)
{
    using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
    {
        try
        {
            socket.Connect(destinationHost, destinationPort);

            if (socket.Connected)
            {
                foreach (var ni in NetworkInterfaceProvider.GetAllNetworkInterfaces().Where(c => c.OperationalStatus == OperationalStatus.Up))
                {
                    var properties = ni.GetIPProperties();
                    foreach (var property in properties.UnicastAddresses)
                    {
                        // The local endpoint is the address the OS chose for this connection, so
                        // the interface that owns it is the one carrying the traffic.
                        if (property.Address.Equals(((IPEndPoint) socket.LocalEndPoint).Address))
                        {
                            // The index is read from the IPv4 properties because the socket is
                            // IPv4 only.
                            return properties.GetIPv4Properties().Index;
                        }
                    }
                }
            }
        }
        catch (Exception)
        {
            //Do nothing, we are looking for a valid interface
        }
    }

    return 0;
}

internal static string LookupString(int id)
{
    return StringResolver.GetString(id);
}

#endregion

#region Static Fields

private static readonly string[] ExcludedAdapterNames = new[]
    {
        LookupString(810), LookupString(838), LookupString(876), LookupString(938)
    };

#endregion
}
}
