// Stand-in for nfapinet, the .NET wrapper of the NetFilter SDK's network filter driver (a kernel driver with
// its nfapi.dll), which no registry here serves and which is a device of Windows. It holds only the members
// Calmedor.VpnLib calls. It plays the driver plainly: a driver session opened with nf_init keeps, in order, the
// filtering rules and the binding rules it is given (a rule put at the head goes first) until they are deleted
// or the session is freed; it filters no traffic and raises no events. Registering a driver records its name.
using System;
using System.Collections.Generic;

namespace nfapinet
{
    public enum NF_STATUS
    {
        NF_STATUS_SUCCESS = 0,
        NF_STATUS_FAIL = -1,
        NF_STATUS_NOT_INITIALIZED = -3
    }

    public enum NF_DIRECTION
    {
        NF_D_IN = 1,
        NF_D_OUT = 2
    }

    public struct NF_TCP_CONN_INFO
    {
    }

    public struct NF_UDP_CONN_INFO
    {
    }

    public struct NF_UDP_CONN_REQUEST
    {
    }

    public struct NF_UDP_OPTIONS
    {
        public int optionsLength;
    }

    public struct NF_IP_PACKET_OPTIONS
    {
    }

    /// <summary>What the driver calls back for each TCP and UDP flow it filters.</summary>
    public interface NF_EventHandler
    {
        void threadStart();

        void threadEnd();

        void tcpConnectRequest(ulong id, ref NF_TCP_CONN_INFO connInfo);

        void tcpConnected(ulong id, NF_TCP_CONN_INFO connInfo);

        void tcpClosed(ulong id, NF_TCP_CONN_INFO connInfo);

        void tcpReceive(ulong id, IntPtr buf, int len);

        void tcpSend(ulong id, IntPtr buf, int len);

        void tcpCanReceive(ulong id);

        void tcpCanSend(ulong id);

        void udpCreated(ulong id, NF_UDP_CONN_INFO connInfo);

        void udpConnectRequest(ulong id, ref NF_UDP_CONN_REQUEST connRequest);

        void udpClosed(ulong id, NF_UDP_CONN_INFO connInfo);

        void udpReceive(ulong id, IntPtr remoteAddress, IntPtr buf, int len, IntPtr options, int optionsLength);

        void udpSend(ulong id, IntPtr remoteAddress, IntPtr buf, int len, IntPtr options, int optionsLength);

        void udpCanReceive(ulong id);

        void udpCanSend(ulong id);
    }

    /// <summary>What the driver calls back for each IP packet it filters.</summary>
    public interface NF_IPEventHandler
    {
        void ipReceive(IntPtr buf, int len, ref NF_IP_PACKET_OPTIONS options);

        void ipSend(IntPtr buf, int len, ref NF_IP_PACKET_OPTIONS options);
    }

    /// <summary>The driver's entry points.</summary>
    public static class NFAPI
    {
        private static readonly object SyncRoot = new object();
        private static readonly List<object> rules = new List<object>();
        private static readonly List<object> bindingRules = new List<object>();
        private static readonly HashSet<string> registeredDrivers = new HashSet<string>();
        private static NF_EventHandler eventHandler;

        /// <summary>The filtering rules the open session holds, in the order the driver applies them.</summary>
        public static IList<object> Rules
        {
            get { lock (SyncRoot) return rules.ToArray(); }
        }

        /// <summary>The binding rules the open session holds, in the order the driver applies them.</summary>
        public static IList<object> BindingRules
        {
            get { lock (SyncRoot) return bindingRules.ToArray(); }
        }

        public static NF_STATUS nf_init(string driverName, NF_EventHandler handler)
        {
            if (string.IsNullOrEmpty(driverName) || handler == null)
                return NF_STATUS.NF_STATUS_FAIL;
            lock (SyncRoot)
                eventHandler = handler;
            return NF_STATUS.NF_STATUS_SUCCESS;
        }

        public static void nf_free()
        {
            lock (SyncRoot)
            {
                eventHandler = null;
                rules.Clear();
                bindingRules.Clear();
            }
        }

        public static NF_STATUS nf_addRule(object rule, int toHead)
        {
            return Add(rules, rule, toHead);
        }

        public static NF_STATUS nf_deleteRules()
        {
            return Clear(rules);
        }

        public static NF_STATUS nf_addBindingRule(object rule, int toHead)
        {
            return Add(bindingRules, rule, toHead);
        }

        public static NF_STATUS nf_deleteBindingRules()
        {
            return Clear(bindingRules);
        }

        public static NF_STATUS nf_registerDriver(string driverName)
        {
            lock (SyncRoot)
                registeredDrivers.Add(driverName);
            return NF_STATUS.NF_STATUS_SUCCESS;
        }

        public static NF_STATUS nf_unRegisterDriver(string driverName)
        {
            lock (SyncRoot)
                return registeredDrivers.Remove(driverName) ? NF_STATUS.NF_STATUS_SUCCESS : NF_STATUS.NF_STATUS_FAIL;
        }

        private static NF_STATUS Add(List<object> list, object rule, int toHead)
        {
            lock (SyncRoot)
            {
                if (eventHandler == null)
                    return NF_STATUS.NF_STATUS_NOT_INITIALIZED;
                list.Insert(toHead != 0 ? 0 : list.Count, rule);
                return NF_STATUS.NF_STATUS_SUCCESS;
            }
        }

        private static NF_STATUS Clear(List<object> list)
        {
            lock (SyncRoot)
            {
                if (eventHandler == null)
                    return NF_STATUS.NF_STATUS_NOT_INITIALIZED;
                list.Clear();
                return NF_STATUS.NF_STATUS_SUCCESS;
            }
        }
    }
}
