/*
 * Static entry points that forward raw IP packet receive and send callbacks, with their options by
 * ref, to the object in Handler.
 */
using System;
using System.Net.NetworkInformation;

namespace NfapiIpEventDispatch
{
    class NfapiIpEventDispatcher
    {
        /// <summary>
        /// Must hold an nfapinet.NF_IPEventHandler before any callback arrives.
        /// </summary>
        public static object Handler;


        public static void OnIpReceive(IntPtr buf, int len, ref nfapinet.NF_IP_PACKET_OPTIONS options)
        {
            ((nfapinet.NF_IPEventHandler)Handler).ipReceive(buf, len, ref options);
        }

        public static void OnIpSend(IntPtr buf, int len, ref nfapinet.NF_IP_PACKET_OPTIONS options)
        {
            ((nfapinet.NF_IPEventHandler)Handler).ipSend(buf, len, ref options);
        }
    }
}
