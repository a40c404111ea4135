/*
 * Splits an inclusive IPv4 range into the fewest aligned CIDR blocks, walking addresses as 32-bit
 * values held in longs. Helpers convert between dotted text and those values and build prefix
 * masks.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace IpRanges
{
    internal static class IpRangeHelper
    {
        public static IEnumerable<string> EnumerateIpRange(object ipStart, object ipEnd)
        {
            long start = ParseIpToLong((string)ipStart);
            long end = ParseIpToLong((string)ipEnd);
            while (end >= start)
            {
                byte prefix = 32;
                // Widens the block while start stays aligned to the next shorter prefix.
                while (prefix > 0)
                {
                    long mask = GetPrefixMask(prefix - 1);
                    if ((start & mask) != start)
                    {
                        break;
                    }

                    prefix--;
                }

                double maxSize = Math.Log(end - start + 1) / Math.Log(2.0);
                byte maxPrefix = (byte)(32.0 - Math.Floor(maxSize));
                if (prefix < maxPrefix)
                {
                    prefix = maxPrefix;
                }

                yield return ToIpString(start) + "/" + prefix;
                start += (long)Math.Pow(2.0, 32 - prefix);
            }
        }

        public static uint ToUInt32Address(this object address)
        {
            // BitConverter uses machine byte order, so on little-endian hosts the first octet
            // lands in the low byte.
            return BitConverter.ToUInt32(((IPAddress)address).GetAddressBytes(), 0);
        }

        private static long GetPrefixMask(int prefix)
        {
            // Sets the top prefix bits of 32; prefix 24 gives 0xFFFFFF00.
            return (long)(Math.Pow(2.0, 32.0) - Math.Pow(2.0, 32 - prefix));
        }

        private static string ToIpString(long value)
        {
            IPAddress address = null;
            if (IPAddress.TryParse(value.ToString(), out address))
            {
                return address.ToString();
            }
            else
            {
                return "";
            }
        }

        private static long ParseIpToLong(string ip)
        {
            IPAddress address = null;
            if (IPAddress.TryParse(ip, out address))
            {
                return (long)address.GetAddressBytes()[0] << 24 | (long)address.GetAddressBytes()[1] << 16 | (long)address.GetAddressBytes()[2] << 8 | address.GetAddressBytes()[3];
            }

            return -1L;
        }
    }
}
