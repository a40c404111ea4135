/*
 * Validates, resolves and probes IP addresses. The ParseIP overloads build on each other. The base
 * one parses the text and rejects the any-addresses and the IPv4 broadcast address. The family
 * overload adds a rule for empty input and an address-family check, and IsIPAddressValid and
 * ParseIPAddresses both build on that overload. ResolveHostAsync turns a host name into one
 * address through DNS, and CanConnect times a TCP connection attempt to an address on port 443.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace Calmedor.Common
{
    public abstract partial class NetworkHelper
    {
        public static async Task<IPAddress> ResolveHostAsync(string host, AddressFamily family = AddressFamily.Unspecified, bool throwException = true)
        {
            try
            {
                // DNS errors are swallowed, so a failed lookup and a lookup with no address of the
                // wanted family both fall through to the same throw-or-None handling below.
                var addresses = await Dns.GetHostAddressesAsync(host);
                foreach (var address in addresses)
                {
                    // With Unspecified, the first address DNS returns is used, whatever its
                    // family.
                    if (family == AddressFamily.Unspecified || address.AddressFamily == family)
                    {
                        return address;
                    }
                }
            }
            catch
            {
            }

            if (throwException)
            {
                throw new Exception(string.Format(await LocalizationProvider.GetInstanceAsync().I18N(ResourceStrings.UNABLETORESOLVEHOSTNAME), host, family));
            }

            // When throwException is false a failure returns IPAddress.None rather than null, so
            // callers must compare against it.
            return IPAddress.None;
        }

        public static bool ParseIP(string host, out IPAddress ipaddress)
        {
            // Null or empty input counts as a successful parse that yields null, so callers can
            // tell "no address given" apart from "bad address".
            if (string.IsNullOrEmpty(host))
            {
                ipaddress = null;
                return true;
            }

            try
            {
                if (!IPAddress.TryParse(host, out ipaddress))
                {
                    return false;
                }

                switch (ipaddress.AddressFamily)
                {
                    case AddressFamily.InterNetwork:
                        return Regex.IsMatch(host, I18N(ResourceStrings.NOT_IP), RegexOptions.Singleline)
                               && !ipaddress.Equals(IPAddress.Any)
                               && !ipaddress.Equals(IPAddress.Broadcast);
                    case AddressFamily.InterNetworkV6:
                        return !ipaddress.Equals(IPAddress.IPv6Any);
                    default:
                        return false;
                }
            }
            catch
            {
                ipaddress = null;
            }

            return false;
        }

        public static bool ParseIP(string host, out IPAddress ipaddress, AddressFamily family, bool specialAny = false)
        {
            if (!ParseIP(host, out ipaddress))
            {
                return false;
            }

            // A null address here can only come from empty input, which is accepted unless
            // specialAny is set.
            if (ipaddress == null)
            {
                return !specialAny;
            }

            if (family == AddressFamily.Unspecified)
            {
                // no specific address family was given
                return true;
            }

            return ipaddress.AddressFamily == family;
        }

        public static bool IsIPAddressValid(string host, AddressFamily family, bool specialAny)
        {
            return ParseIP(host, out _, family, specialAny);
        }

        public static IPAddress[] ParseIPAddresses(string primary, string secondary, AddressFamily family)
        {
            // The null checks drop empty inputs, which ParseIP reports as success.
            var hasPrimary = ParseIP(primary, out var primaryIp, family) && primaryIp != null;

            var hasSecondary = ParseIP(secondary, out var secondaryIp, family) && secondaryIp != null;
            // For example, an empty primary with a valid secondary gives a one-element array
            // holding the secondary, and two invalid inputs give an empty array rather than null.
            if (!hasSecondary)
            {
                return hasPrimary ? new[] { primaryIp } : new IPAddress[] { };
            }

            if (!hasPrimary)
            {
                return new[] {secondaryIp};
            }

            return new[] {primaryIp, secondaryIp};
        }

        public static bool CanConnect(IPAddress ip, out long? ms, out IPAddress localAddress)
        {
            ms = null;
            localAddress = IPAddress.None;
            try
            {
                using (var completedEvent = new ManualResetEventSlim())
                using (var sock = new SocketAsyncEventArgs())
                {
                    sock.RemoteEndPoint = new IPEndPoint(ip, 443);
                    sock.Completed += (x, y) => Try.Catch(() => completedEvent.Set());

                    using (var socket = new Socket(ip.AddressFamily, SocketType.Stream, ProtocolType.Tcp))
                    {
                        var watch = Stopwatch.StartNew();
                        // ConnectAsync returns false when the connect finished synchronously; the
                        // Completed handler then does not run, so no wait is needed.
                        if (socket.ConnectAsync(sock))
                        {
                            // The wait lasts at most 3000 ms; if it times out, the Connected check
                            // below returns false. The measured time includes this wait.
                            completedEvent.Wait(3000);
                        }

                        watch.Stop();
                        if (!socket.Connected)
                        {
                            return false;
                        }

                        ms = watch.ElapsedMilliseconds;
                        // The local endpoint shows which local address the connection to ip went
                        // out from.
                        localAddress = ((IPEndPoint)socket.LocalEndPoint).Address;
                        return true;
                    }
                }
            }
            catch
            {
            }

            return false;
        }
    }
}
