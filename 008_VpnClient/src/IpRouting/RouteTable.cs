/*
 * Adds a host route for one IP address through the default gateway of a given interface, using the
 * Windows IP Helper routing functions through P/Invoke, and can delete or print such a route.
 * AddRouteEntry reads the whole table with GetIpForwardTable2 and walks the rows by a fixed
 * stride. It returns early if a full-length route to the address already exists; otherwise it
 * takes a default route on the interface as the next hop. It then fills a RouteRow, creates it
 * with CreateIpForwardEntry2 and hands the row back, so the caller can later pass that same row to
 * DeleteRouteEntry. Addresses travel as 28-byte blobs that the marshalling helpers convert to and
 * from the IPv4 and IPv6 socket address structures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
namespace IpRouting
{
    partial class RouteTable{
        #region Structures for PInvoke
        /// <summary>
        /// Raw socket address storage of 28 bytes, enough for the larger IPv6 layout (2+2+4+16+4).
        /// The first two bytes carry the family, which the code reads with BitConverter.ToUInt16 to
        /// tell IPv4 from IPv6.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SocketAddressBlob 
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 28)]
            public byte[] Bytes;
        }

        /// <summary>
        /// IPv6 view of a blob, 28 bytes in total, so a blob converts to it byte for byte.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SockaddrInet6 
        {
            public short Family;
            public ushort Port;
            public UInt32 FlowInfo;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] Address;

            public UInt32 ScopeId;
        }

        /// <summary>
        /// IPv4 view, 16 bytes in total; when written through StructToBytes, the remaining 12 bytes
        /// of the 28-byte blob stay zero.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SockaddrInet4
        {
            public short Family;
            public UInt16 Port;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] Address;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public byte[] Zero;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct PrefixInfo
        {
            public SocketAddressBlob Address;
            public uint PrefixLength;
        }

        /// <summary>
        /// One routing table row read from native memory. AddRouteEntry steps from row to row by
        /// Marshal.SizeOf&lt;RouteRow&gt;(), so the field order, types and sizes here decide where
        /// every later row is read from.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RouteRow
        {
            public UInt64 InterfaceLuid;
            public uint InterfaceIndex;
            public PrefixInfo Prefix;
            public SocketAddressBlob NextHop;    // nexthop 
            public byte SitePrefixLength;
            public uint ValidLifetime;
            public uint PreferredLifetime;
            public uint Age;
            public uint Origin;
            public byte Immortal;
            public byte Loopback;
            public byte AutoconfigureAddress;
            public byte Publish;
            public UInt32 Metric;
            public UInt32 Reserved;
        }

        /// <summary>
        /// Leading count of the native table, read as an unsigned 64-bit value; rows start right
        /// after Marshal.SizeOf of this struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RouteTableHeader
        {
            public UInt64 EntryCount;
        }
        #endregion
        #region Extern functions
        /// <summary>
        /// Family 0 requests IPv4 and IPv6 routes together; on success the returned table pointer
        /// must be released with FreeMibTable.
        /// </summary>
        [DllImport("Iphlpapi.dll", EntryPoint = "GetIpForwardTable2")]
        private static extern uint GetIpForwardTable2(ushort family, ref IntPtr table);

        [DllImport("Iphlpapi.dll", EntryPoint = "InitializeIpForwardEntry")]
        private static extern void InitializeIpForwardEntry(ref RouteRow row);

        [DllImport("Iphlpapi.dll", EntryPoint = "CreateIpForwardEntry2")]
        private static extern uint CreateIpForwardEntry2(ref RouteRow row);

        [DllImport("Iphlpapi.dll", EntryPoint = "DeleteIpForwardEntry2")]
        private static extern uint DeleteIpForwardEntry2(ref RouteRow row);

        [DllImport("Iphlpapi.dll", EntryPoint = "FreeMibTable")]
        private static extern void FreeMibTable(IntPtr table);
        #endregion
        #region Helper functions
        /// <summary>
        /// Marshals a socket address struct into a fresh 28-byte array. For SockaddrInet4, 16 bytes
        /// are copied and the trailing 12 stay zero; SockaddrInet6 fills all 28.
        /// </summary>
        private static byte[] StructToBytes(object structure)
        {
            byte[] bytes;
            int size; IntPtr buffer;
            size = Marshal.SizeOf(structure);
            buffer = Marshal.AllocHGlobal(size);
            Marshal.StructureToPtr(structure, buffer, true);
            bytes = new byte[28];
            Marshal.Copy(buffer, bytes, 0, size);
            Marshal.FreeHGlobal(buffer);
            return bytes;
        }


        /// <summary>
        /// Pins the byte array so its address stays fixed while PtrToStructure reads a T from its
        /// start, then releases the pin.
        /// </summary>
        private static T BytesToStructure<T>(object data)
        {
            GCHandle handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            T result = (T)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(T));
            handle.Free();
            return result;
        }

        /// <summary>
        /// Element-wise equality; arrays of different length are never equal, so a 4-byte IPv4
        /// address never matches a 16-byte IPv6 one.
        /// </summary>
        private static bool BytesEqual(object left, object right)
        {
            int i;
            if (((byte[])left).Length != ((byte[])right).Length)
                return false;
            for (i = 0; i < ((byte[])left).Length; i++)
                if (((byte[])left)[i] != ((byte[])right)[i])
                    return false;
            return true;
        }

        /// <summary>
        /// True for an array holding only zero bytes, which marks the unspecified destination of a
        /// default route; an empty array also counts as zero.
        /// </summary>
        private static bool IsZeroBytes(object data)
        {
            int i;
            for (i = 0; i < ((byte[])data).Length; i++)
                if (((byte[])data)[i] != 0)
                    return false;
            return true;
        }

        /// <summary>
        /// Returns TableReadFailed, TableEmpty, AlreadyExists, GatewayNotFound, Created or
        /// CreateFailed. The error output holds the status of the last native call, so it is 0 for
        /// the three outcomes reached after a successful table read. The route output stays default
        /// unless a row is built.
        /// </summary>
        public static RouteTable.RouteResult AddRouteEntry(
           object address, uint interfaceIndex, out RouteTable.RouteRow route, out uint error)
        {
            byte[] gateway, target, destination, nextHop;
            uint bestMetric, prefixLength, result;
            ushort family, rowFamily;
            IntPtr cursor;
            RouteTable.RouteTableHeader header;
            RouteTable.RouteRow row;
            ulong index;
            gateway = null;
            bestMetric = 0;
            route = default(RouteRow);
            // IPAddress reports InterNetwork as 2 and InterNetworkV6 as 23, the same values read
            // from the blobs' family bytes.
            family = (ushort)(((IPAddress)address).AddressFamily);
            target = ((IPAddress)address).GetAddressBytes();
            cursor = new IntPtr();
            var status = GetIpForwardTable2(0, ref cursor);
            result = status;
            error = status;
            if (result != 0)
                return RouteTable.RouteResult.TableReadFailed;
            IntPtr table = cursor;
            header = Marshal.PtrToStructure<RouteTable.RouteTableHeader>(cursor);
            if (header.EntryCount < 1)
            {
                FreeMibTable(table);
                return RouteTable.RouteResult.TableEmpty;
            }
            // Skip the header so the cursor points at the first row.
            cursor = (IntPtr)(cursor) + Marshal.SizeOf<RouteTable.RouteTableHeader>();
            destination = null;
            nextHop = null;
            prefixLength = 0;
            index = 0;
            while (index < header.EntryCount)
            {
                row = Marshal.PtrToStructure<RouteTable.RouteRow>(cursor);
                cursor = (IntPtr)(cursor) + Marshal.SizeOf<RouteTable.RouteRow>();
                // The family sits in the first two bytes of the destination blob.
                rowFamily = BitConverter.ToUInt16(row.Prefix.Address.Bytes, 0);
                if (family == rowFamily)
                {
                    if (rowFamily == 2)
                    {
                        destination = BytesToStructure<RouteTable.SockaddrInet4>(row.Prefix.Address.Bytes).Address;
                        nextHop = BytesToStructure<RouteTable.SockaddrInet4>(row.NextHop.Bytes).Address;
                        // A host route covers the full address: 32 bits for IPv4 and 128 for IPv6.
                        prefixLength = 32;
                    }
                    else if (rowFamily == 23)
                    {
                        destination = BytesToStructure<RouteTable.SockaddrInet6>(row.Prefix.Address.Bytes).Address;
                        nextHop = BytesToStructure<RouteTable.SockaddrInet6>(row.NextHop.Bytes).Address;
                        prefixLength = 128;
                    }

                    if (RouteTable.BytesEqual(destination, target) && row.Prefix.PrefixLength == prefixLength)
                    {
                        FreeMibTable(table);
                        return RouteTable.RouteResult.AlreadyExists;
                    }

                    // A candidate next hop is a default route (zero destination, prefix 0) on the
                    // requested interface. Among several candidates the row with the smallest Age
                    // wins: Ages 40 then 15 leave the second row's next hop, with bestMetric 15.
                    if (row.InterfaceIndex == interfaceIndex && RouteTable.IsZeroBytes(destination) && row.Prefix.PrefixLength == 0
                        && (gateway == null || row.Age < bestMetric))
                    {
                        gateway = nextHop;
                        bestMetric = row.Age;
                    }
                }
                index++;
            }
            // The byte arrays were copied into managed memory by PtrToStructure, so the native
            // table can be freed before they are used.
            FreeMibTable(table);

            // Without a default route on that interface there is no next hop to route through.
            if (gateway == null)
                return RouteTable.RouteResult.GatewayNotFound;

            // InitializeIpForwardEntry fills the row with library defaults, and the assignments
            // below then overwrite the fields this route needs.
            InitializeIpForwardEntry(ref route);
            if (family == 2)
            {
                RouteTable.SockaddrInet4 destinationAddress = default;
                destinationAddress.Family = 2;
                destinationAddress.Address = target;
                // The destination blob gets family 2 and the target bytes, with port and padding
                // left zero.
                route.Prefix.Address.Bytes = RouteTable.StructToBytes(destinationAddress);
                RouteTable.SockaddrInet4 gatewayAddress = default;
                gatewayAddress.Family = 2;
                gatewayAddress.Address = gateway;
                route.NextHop.Bytes = RouteTable.StructToBytes(gatewayAddress);
            }
            else if (family == 23)
            {
                RouteTable.SockaddrInet6 destinationAddress = default;
                destinationAddress.Family = 23;
                destinationAddress.Address = target;
                route.Prefix.Address.Bytes = RouteTable.StructToBytes(destinationAddress);
                RouteTable.SockaddrInet6 gatewayAddress = default;
                gatewayAddress.Family = 23;
                gatewayAddress.Address = gateway;
                route.NextHop.Bytes = RouteTable.StructToBytes(gatewayAddress);
            }

            // prefixLength still holds the full-length value set during the scan for this family.
            route.Prefix.PrefixLength = prefixLength;
            route.InterfaceIndex = interfaceIndex;
            // The Age of the chosen default route is copied into the new row.
            route.Age = bestMetric;
            route.Origin = 3;
            route.SitePrefixLength = 0;
            route.Immortal = 0;
            route.Loopback = 0;
            UInt32 created = RouteTable.CreateIpForwardEntry2(ref route);
            result = created;
            error = created;
            if (result == 0)
                return RouteTable.RouteResult.Created;
            return RouteTable.RouteResult.CreateFailed;
        }

        /// <summary>
        /// Deletes the row described by route, normally the one AddRouteEntry returned. Returns
        /// true only when the native status is 0, and that status is also placed in error.
        /// </summary>
        public static bool DeleteRouteEntry(RouteTable.RouteRow route, out uint error)
        {
            error = RouteTable.DeleteIpForwardEntry2(ref route);
            return error == 0;
        }

        /// <summary>
        /// Builds a text of the row's fields, one newline-terminated line per field, joined with no
        /// separator.
        /// </summary>
        public static string DescribeRoute(RouteTable.RouteRow route)
        {
            List<string> lines;
            int family;
            IPAddress nextHop;
            IPAddress destination;
            lines = new List<String>();
            // A default RouteRow has a null blob, so the family is 0 and the destination and next
            // hop lines are skipped.
            if (route.Prefix.Address.Bytes != null)
                family = BitConverter.ToUInt16(route.Prefix.Address.Bytes, 0);
            else
                family = 0;
            lines.Add(string.Format("Luid: {0}\n", route.InterfaceLuid));
            lines.Add(string.Format("Interface: {0}\n", route.InterfaceIndex));
            if (family == 2)
            {
                nextHop = new IPAddress(RouteTable.BytesToStructure<SockaddrInet4>(route.NextHop.Bytes).Address);
                destination = new IPAddress(RouteTable.BytesToStructure<SockaddrInet4>(route.Prefix.Address.Bytes).Address);
                lines.Add(string.Format("Destination: {0}/{1}\n", destination, route.Prefix.PrefixLength));
                lines.Add(string.Format("Nexthop: {0}\n", nextHop));
            }
            else if (family == 23)
            {
                nextHop = new IPAddress(RouteTable.BytesToStructure<SockaddrInet6>(route.NextHop.Bytes).Address);
                destination = new IPAddress(RouteTable.BytesToStructure<SockaddrInet6>(route.Prefix.Address.Bytes).Address);
                lines.Add(string.Format("Destination: {0}/{1}\n", destination, route.Prefix.PrefixLength));
                lines.Add(string.Format("Nexthop: {0}\n", nextHop));
            }
            // Each remaining line prints one field under the label given in its format string.
            lines.Add(string.Format("Mtu: {0}\n", route.SitePrefixLength));
            lines.Add(string.Format("Valid lifetime: {0}\n", route.ValidLifetime));
            lines.Add(string.Format("Window: {0}\n", route.PreferredLifetime));
            lines.Add(string.Format("Family: {0}\n", route.Age));
            lines.Add(string.Format("Flags: {0}\n", route.Origin));
            lines.Add(string.Format("Refcnt: {0}\n", route.Immortal));
            lines.Add(string.Format("Use: {0}\n", route.Loopback));
            lines.Add(string.Format("AutoconfigureAddress: {0}\n", route.AutoconfigureAddress));
            lines.Add(string.Format("Irtt: {0}\n", route.Publish));
            lines.Add(string.Format("Metric: {0}\n", route.Metric));
            lines.Add(string.Format("/proc/net/route Service Name: {0}\n", route.Reserved));
            return string.Join(string.Empty, lines);
        }
        #endregion
    }
}
