/*
 * Finds a network adapter's IPv4 interface index, either from the caller's adapter object or from
 * a fresh enumeration of the system's adapters. With refresh set, GetInterfaceIndex looks the
 * adapter up again by Id through GetCurrentIPProperties. Otherwise it reads the given object's
 * properties directly. In both cases it then takes the IPv4 properties and returns their Index.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

using Logging;

namespace NetworkAdapters
{
    static class NetworkInterfaceExtensions
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static uint GetInterfaceIndex(this object nic, bool refresh)
        {
            if (nic == null)
                throw new ArgumentNullException((string)GetResource(10270));
            try
            {
                return (uint)GetIPv4Index(ToIPv4Properties(refresh ? GetAdapterProperties(nic) : ToIPProperties(nic)));
            }
            catch (Exception)
            {
                return 0;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IPInterfaceProperties GetCurrentIPProperties(this object adapter)
        {
            // The cast runs before the null check, so a null argument reaches
            // ArgumentNullException, while any other type fails here with InvalidCastException.
            NetworkInterface nic = (NetworkInterface)adapter;
            if (nic == null)
                throw new ArgumentNullException((string)GetResource(10270));
            NetworkInterface current = ((IEnumerable<NetworkInterface>)GetNetworkInterfaces())
                .FirstOrDefault(n => n.Id == nic.Id);
            // Falls back to the passed adapter when no current adapter shares its Id.
            if (current == null)
                current = nic;
            return (IPInterfaceProperties)ToIPProperties(current);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetResource(int id)
        {
            return ResourceStore.ResourceStrings.GetString(id);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object ToIPProperties(object nic)
        {
            return ((NetworkInterface)nic).GetIPProperties();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetAdapterProperties(object nic)
        {
            return GetCurrentIPProperties(nic);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object ToIPv4Properties(object properties)
        {
            return ((IPInterfaceProperties)properties).GetIPv4Properties();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int GetIPv4Index(object properties)
        {
            return ((IPv4InterfaceProperties)properties).Index;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetNetworkInterfaces()
        {
            return LogProvider.GetAllNetworkInterfaces();
        }
    }
}
