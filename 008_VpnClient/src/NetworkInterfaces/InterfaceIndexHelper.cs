/*
 * Reads a network interface's IPv4 index, returning 0 when it cannot be read.
 */
using System;

namespace NetworkInterfaces
{
    internal static class InterfaceIndexHelper
    {
        public static uint GetInterfaceIndex(this object networkInterface)
        {
            uint result = default(uint);
            if (networkInterface == null)
            {
                throw new ArgumentNullException("c");
            }

            // The cast sits inside the try, so a non-interface object or one without IPv4
            // properties also yields 0 rather than throwing.
            try
            {
                result = (uint)((System.Net.NetworkInformation.NetworkInterface)networkInterface).GetIPProperties().GetIPv4Properties().Index;
            }
            catch (Exception)
            {
                result = 0u;
            }

            return result;
        }
    }
}
