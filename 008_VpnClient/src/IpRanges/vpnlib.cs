/*
 * Converts IPv4 ranges into CIDR blocks, runs an external program and logs a nonzero exit, and
 * declares packed interop structs plus interfaces for IP ranges, VPN services and VPN connections.
 * EnumerateCidrs turns both endpoints into 32-bit integers with IpToLong. It then repeatedly emits
 * the largest block that starts on its own boundary and fits in what remains. Text comes from
 * ResourceHost.StringLookup by numeric id.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.InteropServices;
using Calmedor.ComLib;
using Calmedor.Common;
using Calmedor.Common.Logging;

namespace IpRanges
{
	internal static class IpRangeHelper
	{
		public static IEnumerable<string> EnumerateCidrs(object ipStart, object ipEnd)
		{
			long current = IpToLong(ipStart);
			long last = IpToLong(ipEnd);
			while (last >= current)
			{
				byte prefix = 32;
				// Widens the block while current has only zero bits below the shorter mask.
				while (prefix > 0 && (current & PrefixToMask(prefix - 1)) == current)
				{
					prefix = (byte)(prefix - 1);
				}
				// floor(log2(remaining count)) is the largest power-of-two block that fits, so it
				// gives the smallest prefix allowed.
				double bits = Math.Log(last - current + 1L) / Math.Log(2.0);
				byte minPrefix = (byte)(32.0 - Math.Floor(bits));
				if (prefix < minPrefix)
				{
					prefix = minPrefix;
				}
				yield return string.Concat(ToIpString(current), (string)LookupString(31974), prefix.ToString());
				current += (long)RaisePower(2.0, 32 - prefix);
			}
		}

		/// <summary>
		/// BitConverter reads the bytes in the machine's byte order, unlike the
		/// most-significant-first packing in IpToLong.
		/// </summary>
		public static uint ToUInt32Address(this object address)
		{
			return ToUInt32At(GetIpBytes(address), 0);
		}

		/// <summary>
		/// Keeps the top prefix bits: prefix 24 gives 2^32 - 2^8, that is 0xFFFFFF00.
		/// </summary>
		private static long PrefixToMask(int prefix)
		{
			return (long)(RaisePower(2.0, 32.0) - Math.Pow(2.0, (double)(32 - prefix)));
		}

		private static string ToIpString(long value)
		{
			IPAddress result;
			// IPAddress.TryParse accepts a lone decimal number as an IPv4 value, so the integer
			// comes back in dotted form.
			return IPAddress.TryParse(value.ToString(), out result) ? result.ToString() : "";
		}

		private static long IpToLong(object address)
		{
			IPAddress result;
			// Gives -1 for unparsable text; otherwise it packs the first four bytes most
			// significant first.
			return (!IPAddress.TryParse((string)address, out result)) ? (-1L) : ((long)((byte[])GetIpBytes(result))[0] << 24 | (long)((byte[])GetIpBytes(result))[1] << 16 | (long)((byte[])GetIpBytes(result))[2] << 8 | result.GetAddressBytes()[3]);
		}

		private static object LookupString(int id)
		{
			return ResourceHost.StringLookup.hTs8DxF7jy(id);
		}

		internal static object GetIpBytes(object address)
		{
			return ((IPAddress)address).GetAddressBytes();
		}

		internal static uint ToUInt32At(object bytes, int startIndex)
		{
			return BitConverter.ToUInt32((byte[])bytes, startIndex);
		}

		internal static double RaisePower(double x, double y)
		{
			return Math.Pow(x, y);
		}
	}
}

namespace u7yafPYR0rNntRcernp
{
	internal abstract class ProcessRunner
	{
		/// <summary>
		/// Logs a nonzero exit code only when a logger is given. It does so before rethrowing any
		/// exception captured at start, and otherwise returns the output.
		/// </summary>
		public static string RunProcessLogged(object arguments, object logger)
		{
			ProcessStartOutput processStartOutput = (ProcessStartOutput)StartProcess(LookupText(26316), arguments, logger);
			if (GetExitCode(processStartOutput) != 0 && logger != null)
			{
				((ILogger)logger).Warn(string.Format((string)LookupText(26330), new object[]
				{
					GetExitCode(processStartOutput),
					arguments,
					processStartOutput.Output
				}));
			}
			if (processStartOutput.Exception != null)
			{
				throw (Exception)GetException(processStartOutput);
			}
			return (string)GetOutput(processStartOutput);
		}

		internal static object LookupText(int id)
		{
			return ResourceHost.StringLookup.hTs8DxF7jy(id);
		}

		internal static object StartProcess(object fileName, object arguments, object logger)
		{
			return ProcessHelper.Start((string)fileName, (string)arguments, (ILogger)logger);
		}

		internal static int GetExitCode(object output)
		{
			return ((ProcessStartOutput)output).ExitCode;
		}

		internal static object GetException(object output)
		{
			return ((ProcessStartOutput)output).Exception;
		}

		internal static object GetOutput(object output)
		{
			return ((ProcessStartOutput)output).Output;
		}
	}
}

namespace PackedStructs
{
    /// <summary>
    /// Pack = 1 keeps the fields in declared order with no padding.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct PackedRecord
    {
        public ProtocolHeader Header;

        public ProtocolFlags Flags;

        public ProtocolOptions Options;

        public ProtocolState State;

        public ProtocolCounter Counter;

        public ProtocolTimer Timer;

        public ProtocolAddress Address;

        public ProtocolPort Port;

        public ProtocolSession Session;

        public ProtocolCipher Cipher;

        public ProtocolKey Key;

        public ProtocolNonce Nonce;

        public ProtocolChecksum Checksum;

        public ProtocolPayload Payload;

        public ProtocolTrailer Trailer;

        public ProtocolExtension Extension;
    }
}

namespace QMMlNe8lrM1h8C0KuV
{
    internal interface IIpRange
    {
        long GetRangeEnd();

        long GetRangeStart();
    }
}

namespace KeyStructs
{
    /// <summary>
    /// With Pack = 1 this is 12 bytes: the 8-byte Low, then the 4-byte High.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct KeyPart
    {
        public ulong Low;

        public uint High;
    }
}

namespace VpnServices
{
    internal interface IVpnServices
    {
        System.Net.IPAddress GetRemote(bool refresh);

        Calmedor.VpnLib.Vpn.SoftEtherVpn.SoftEtherVpnUpdater SoftEtherVpnUpdater
        {
            get;
        }

        Calmedor.VpnLib.HideFirewall HideFirewall
        {
            get;
        }

        Calmedor.VpnLib.Settings.NetworkAdapters NetworkAdapters
        {
            get;
        }
    }
}

namespace VpnConnections
{
    internal interface IVpnConnection : IDisposable
    {
        VpnProtocol Protocol
        {
            get;
        }

        void RemoveConnectionStateChanged(System.EventHandler<ConnectionStateChanged> handler);

        void AddConnectionStateChanged(System.EventHandler<ConnectionStateChanged> handler);

        void SetAutoConnect(bool autoConnect);
    }
}
