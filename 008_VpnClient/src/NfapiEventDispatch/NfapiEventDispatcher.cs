/*
 * Static entry points that receive thread, TCP and UDP callbacks keyed by connection id and
 * forward each one to the object stored in Handler. Every method casts Handler to
 * nfapinet.NF_EventHandler at call time, so Handler must be assigned before the first callback
 * arrives. The UDP receive and send paths also work out the byte length of the optional options
 * block before forwarding it.
 */
using System;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace NfapiEventDispatch
{
    class 
        NfapiEventDispatcher
    {

        /// <summary>
        /// Shared by every method. If it is null, each forward throws NullReferenceException; if it
        /// holds an object of another type, the cast throws InvalidCastException.
        /// </summary>
        public static object Handler;
        public static void threadStart()
        {
            ((nfapinet.NF_EventHandler)Handler).threadStart();
        }

        public static void threadEnd()
        {
            ((nfapinet.NF_EventHandler)Handler).threadEnd();
        }

        public static void OnTcpConnectRequest(UInt64 id, ref nfapinet.NF_TCP_CONN_INFO connInfo)
        {
            ((nfapinet.NF_EventHandler)Handler).tcpConnectRequest(id, ref connInfo);
        }
        /// <summary>
        /// Unlike OnTcpConnectRequest, this passes connInfo to tcpConnected without ref.
        /// </summary>
        public static void OnTcpConnected(UInt64 id, ref nfapinet.NF_TCP_CONN_INFO connInfo)
        {
            ((nfapinet.NF_EventHandler)Handler).tcpConnected(id, connInfo);
        }


        public static void OnTcpClosed(UInt64 id, ref nfapinet.NF_TCP_CONN_INFO connInfo)
        {
            ((nfapinet.NF_EventHandler)Handler).tcpClosed(id, connInfo);
        }


        public static void OnTcpReceive(UInt64 id, IntPtr buf, int len)
        {
            ((nfapinet.NF_EventHandler)Handler).tcpReceive(id, buf, len);
        }


        public static void OnTcpSend(UInt64 id, IntPtr buf, int len)
        {
            ((nfapinet.NF_EventHandler)Handler).tcpSend(id, buf, len);
        }


        public static void OnTcpCanReceive(UInt64 id)
        {
            ((nfapinet.NF_EventHandler)Handler).tcpCanReceive(id);
        }


        public static void OnTcpCanSend(UInt64 id)
        {
            ((nfapinet.NF_EventHandler)Handler).tcpCanSend(id);
        }

        public static void OnUdpCreated(UInt64 id, ref nfapinet.NF_UDP_CONN_INFO connInfo)
        {
            ((nfapinet.NF_EventHandler)Handler).udpCreated(id, connInfo);
        }

        /// <summary>
        /// connRequest is passed by ref here and again into udpConnectRequest, so whatever the
        /// handler assigns to it reaches the caller's variable.
        /// </summary>
        public static void OnUdpConnectRequest(UInt64 id, ref nfapinet.NF_UDP_CONN_REQUEST connRequest)
        {
            ((nfapinet.NF_EventHandler)Handler).udpConnectRequest(id, ref connRequest);
        }

        public static void OnUdpClosed(UInt64 id, ref nfapinet.NF_UDP_CONN_INFO connInfo)
        {
            ((nfapinet.NF_EventHandler)Handler).udpClosed(id, connInfo);
        }

        public static void OnUdpReceive(UInt64 id, IntPtr remoteAddress, IntPtr buf, int len, IntPtr options)
        {
            nfapinet.NF_UDP_OPTIONS udpOptions;
            int optionsLength;
            // A null options pointer is forwarded as IntPtr.Zero with length 0. The early return
            // keeps PtrToStructure from reading through a null pointer.
            if (options.ToInt64() == (long)0)
            {
                ((nfapinet.NF_EventHandler)Handler).udpReceive(id, remoteAddress, buf, len, IntPtr.Zero, 0);
                return;
            }
            udpOptions = (nfapinet.NF_UDP_OPTIONS)Marshal.PtrToStructure(options, typeof(nfapinet.NF_UDP_OPTIONS));
            // The forwarded length is the structure's optionsLength field plus 8, so an
            // optionsLength of 4 forwards 12. The options pointer itself is passed on exactly as
            // received.
            optionsLength = 8 + udpOptions.optionsLength;
            ((nfapinet.NF_EventHandler)Handler).udpReceive(id, remoteAddress, buf, len, options, optionsLength);
        }

        public static void OnUdpSend(UInt64 id, IntPtr remoteAddress, IntPtr buf, int len, IntPtr options)
        {
            nfapinet.NF_UDP_OPTIONS udpOptions;
            int optionsLength;
            // Null handling matches OnUdpReceive: when there are no options, it passes IntPtr.Zero
            // and length 0 and reads no structure.
            if (options.ToInt64() == (long)0)
            {
                ((nfapinet.NF_EventHandler)Handler).udpSend(id, remoteAddress, buf, len, IntPtr.Zero, 0);
                return;
            }
            udpOptions = (nfapinet.NF_UDP_OPTIONS)Marshal.PtrToStructure(options, typeof(nfapinet.NF_UDP_OPTIONS));
            // The length is derived as in OnUdpReceive, 8 plus the marshalled optionsLength.
            optionsLength = 8 + udpOptions.optionsLength;
            ((nfapinet.NF_EventHandler)Handler).udpSend(id, remoteAddress, buf, len, options, optionsLength);
        }

        public static void OnUdpCanReceive(UInt64 id)
        {
            ((nfapinet.NF_EventHandler)Handler).udpCanReceive(id);
        }

        public static void OnUdpCanSend(UInt64 id)
        {
            ((nfapinet.NF_EventHandler)Handler).udpCanSend(id);
        }
    }
}
