/*
 * Reads, adds and deletes IPv4 routes through the IP helper native calls, turning nonzero status
 * codes into exceptions. GetRoutes lazily streams rows out of an unmanaged copy of the route
 * table. AddRoute turns address objects into 32-bit values and hands them to CreateRoute, which
 * builds a row whose metric comes from the target interface. A row returned by AddRoute can later
 * be passed to DeleteRoute to remove the same route.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Runtime.InteropServices;
using NetworkRoutes;

namespace NativeInterop
{
    internal abstract class NativeHelpers
    {
        public static IEnumerable<IpHelperNative.IpForwardRow> GetRoutes()
        {
            // The first call passes no buffer, so it only reports the needed byte count in size;
            // its return code is ignored.
            int size = 0;
            IpHelperNative.GetIpForwardTable(IntPtr.Zero, ref size, false);
            IntPtr table = Marshal.AllocHGlobal(size);
            // As an iterator, none of this runs until enumeration starts, and the buffer is freed
            // only when enumeration ends or the enumerator is disposed.
            try
            {
                ThrowIfFailed(IpHelperNative.GetIpForwardTable(table, ref size, false));
                // The buffer holds a 4-byte row count followed by count rows packed back to back,
                // so the rows start at offset 4.
                int count = Marshal.ReadInt32(table);
                int rowSize = Marshal.SizeOf(default(IpHelperNative.IpForwardRow));
                IntPtr rowPointer = IntPtr.Add(table, 4);
                for (int i = 0; i < count; i++)
                {
                    IpHelperNative.IpForwardRow row = (IpHelperNative.IpForwardRow)Marshal.PtrToStructure(rowPointer, typeof(IpHelperNative.IpForwardRow));
                    rowPointer = IntPtr.Add(rowPointer, rowSize);
                    yield return row;
                }
            }
            finally
            {
                if (table != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(table);
                }
            }
        }

        public static void DeleteRoute(IpHelperNative.IpForwardRow route)
        {
            ThrowIfFailed(IpHelperNative.DeleteIpForwardEntry(ref route));
        }

        public static uint GetInterfaceMetric(int interfaceIndex)
        {
            IpHelperNative.IpInterfaceRow row = default(IpHelperNative.IpInterfaceRow);
            // Family 2 selects the interface's IPv4 entry.
            row.Family = 2u;
            row.InterfaceIndex = (uint)interfaceIndex;
            ThrowIfFailed(IpHelperNative.GetIpInterfaceEntry(ref row));
            return row.Metric;
        }

        public static IpHelperNative.IpForwardRow AddRoute(object destination, object mask, int interfaceIndex, IPAddress gateway = null)
        {
            uint destinationValue = IpRanges.IpRangeHelper.ToUInt32Address(destination);
            uint maskValue = IpRanges.IpRangeHelper.ToUInt32Address(mask);
            // A null gateway leaves the next hop as 0.
            uint gatewayValue = gateway != null ? IpRanges.IpRangeHelper.ToUInt32Address(gateway) : 0u;
            return CreateRoute(destinationValue, maskValue, interfaceIndex, gatewayValue);
        }

        private static IpHelperNative.IpForwardRow CreateRoute(uint destination, uint mask, int interfaceIndex, uint gateway)
        {
            IpHelperNative.IpForwardRow row = default(IpHelperNative.IpForwardRow);
            row.ForwardDest = destination;
            row.ForwardMask = mask;
            row.ForwardNextHop = gateway;
            row.ForwardIfIndex = interfaceIndex;
            row.ForwardType = 3;
            row.ForwardProto = 3;
            // The route's metric is copied from the interface row that GetInterfaceMetric reads.
            uint metric = GetInterfaceMetric(interfaceIndex);
            row.ForwardMetric1 = (int)metric;
            ThrowIfFailed(IpHelperNative.CreateIpForwardEntry(ref row));
            return row;
        }

        private static void ThrowIfFailed(uint code)
        {
            // Any nonzero status becomes a Win32Exception built from that code, so the caller gets
            // the system's error message for it.
            if (code != 0u)
            {
                throw new Win32Exception((int)code);
            }
        }
    }
}
