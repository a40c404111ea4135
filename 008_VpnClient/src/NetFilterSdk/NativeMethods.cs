/*
 * Declares managed entry points into the native nfapi library, plus wrappers that prepare data
 * before passing it across. Every extern uses the Cdecl calling convention and binds to the export
 * named in its attribute. The private rule-adding externs are called here from public wrappers
 * that first pad each IP address array to 16 bytes. NF_INIT and RegisterIpEventHandler each fill a
 * callback table from a static callback holder, copy it into unmanaged memory and give its address
 * to the native side. The static fields keep both tables and their unmanaged copies referenced
 * after those calls return.
 */
using System;
using System.Runtime.InteropServices;
using Calmedor.VpnLib.NetFilter;

namespace NetFilterSdk
{
    internal abstract partial class NativeMethods
    {
        /// <summary>
        /// Each pair holds the latest callback table and the unmanaged block it was copied into.
        /// NF_INIT sets the first pair and RegisterIpEventHandler the second, and calling either
        /// method again overwrites its pair.
        /// </summary>
        private static IntPtr eventCallbacksPtr;
        private static EventCallbacks eventCallbacks;
        private static IntPtr ipEventCallbacksPtr;
        private static IpEventCallbacks ipEventCallbacks;

        /// <summary>
        /// Takes the device name and the address of an unmanaged EventCallbacks block. NF_INIT
        /// builds that block just before calling here.
        /// </summary>
        [DllImport("nfapi", EntryPoint = "nf_init", CallingConvention = CallingConvention.Cdecl)]
        public static extern NfStatus Init(string deviceName, IntPtr eventHandler);

        [DllImport("nfapi", EntryPoint = "nf_free", CallingConvention = CallingConvention.Cdecl)]
        public static extern void nf_free();

        [DllImport("nfapi", EntryPoint = "nf_registerDriver", CallingConvention = CallingConvention.Cdecl)]
        public static extern NfStatus RegisterDriver(string srvName);

        [DllImport("nfapi", EntryPoint = "nf_unRegisterDriver", CallingConvention = CallingConvention.Cdecl)]
        public static extern NfStatus UnregisterDriver(string srvName);

        [DllImport("nfapi", EntryPoint = "nf_tcpSetConnectionState", CallingConvention = CallingConvention.Cdecl)]
        public static extern NfStatus TcpSetConnectionState(ulong id, int allowed);

        [DllImport("nfapi", EntryPoint = "nf_tcpPostSend", CallingConvention = CallingConvention.Cdecl)]
        public static extern NfStatus TcpPostSend(ulong id, IntPtr buf, int len);

        [DllImport("nfapi", EntryPoint = "nf_tcpPostReceive", CallingConvention = CallingConvention.Cdecl)]
        public static extern NfStatus TcpPostReceive(ulong id, IntPtr buf, int len);

        [DllImport("nfapi", EntryPoint = "nf_tcpClose", CallingConvention = CallingConvention.Cdecl)]
        public static extern NfStatus nf_tcpClose(ulong id);

        [DllImport("nfapi", EntryPoint = "nf_udpSetConnectionState", CallingConvention = CallingConvention.Cdecl)]
        public static extern NfStatus UdpSetConnectionState(ulong id, int allowed);

        [DllImport("nfapi", EntryPoint = "nf_udpPostSend", CallingConvention = CallingConvention.Cdecl)]
        public static extern NfStatus UdpPostSend(ulong id, IntPtr remoteAddress, IntPtr buf, int len,
            IntPtr options);

        [DllImport("nfapi", EntryPoint = "nf_udpPostReceive", CallingConvention = CallingConvention.Cdecl)]
        public static extern NfStatus UdpPostReceive(ulong id, IntPtr remoteAddress, IntPtr buf, int len,
            IntPtr options);

        [DllImport("nfapi", EntryPoint = "nf_ipPostReceive", CallingConvention = CallingConvention.Cdecl)]
        public static extern NfStatus nf_ipPostReceive(IntPtr buf, int len, ref IpPacket options);

        [DllImport("nfapi", EntryPoint = "nf_ipPostSend", CallingConvention = CallingConvention.Cdecl)]
        public static extern NfStatus IpPostSend(IntPtr buf, int len, ref IpPacket options);

        /// <summary>
        /// These rule-adding externs are private and are reached through public wrappers that pad
        /// the address arrays. A public nf_addRule overload with the same name differs from this
        /// one only by the ref modifier on its first parameter.
        /// </summary>
        [DllImport("nfapi", EntryPoint = "nf_addRule", CallingConvention = CallingConvention.Cdecl)]
        private static extern NfStatus nf_addRule(ref NfRule pRule, int toHead);

        [DllImport("nfapi", EntryPoint = "nf_addRuleEx", CallingConvention = CallingConvention.Cdecl)]
        private static extern NfStatus nf_addRuleEx(ref NF_RULE_EX p0, int toHead);

        /// <summary>
        /// Expects a pointer to nRules NfRule records laid out back to back, the layout
        /// SetRulesArray builds.
        /// </summary>
        [DllImport("nfapi", EntryPoint = "nf_setRules", CallingConvention = CallingConvention.Cdecl)]
        private static extern NfStatus nf_setRules(IntPtr pRules, int nRules);

        [DllImport("nfapi", EntryPoint = "nf_deleteRules", CallingConvention = CallingConvention.Cdecl)]
        public static extern NfStatus nf_deleteRules();

        [DllImport("nfapi", EntryPoint = "nf_setTCPTimeout", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint SetTcpTimeout(uint timeout);

        [DllImport("nfapi", EntryPoint = "nf_tcpDisableFiltering", CallingConvention = CallingConvention.Cdecl)]
        public static extern NfStatus nf_tcpDisableFiltering(ulong id);

        [DllImport("nfapi", EntryPoint = "nf_udpDisableFiltering", CallingConvention = CallingConvention.Cdecl)]
        public static extern NfStatus UdpDisableFiltering(ulong id);

        /// <summary>
        /// MarshalAs Bool reads the native return as a 4-byte Win32 BOOL, so any nonzero value
        /// becomes true. The two process-name imports below use the same rule.
        /// </summary>
        [DllImport("nfapi", EntryPoint = "nf_tcpIsProxy", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool nf_tcpIsProxy(uint id);

        [DllImport("nfapi", EntryPoint = "nf_setOptions", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetOptions(uint option, uint value);

        [DllImport("nfapi", EntryPoint = "nf_completeTCPConnectRequest", CallingConvention = CallingConvention.Cdecl)]
        public static extern NfStatus CompleteTcpConnectRequest(ulong id, ref TcpConnInfo pResponse);

        [DllImport("nfapi", EntryPoint = "nf_completeUDPConnectRequest", CallingConvention = CallingConvention.Cdecl)]
        public static extern NfStatus CompleteUdpConnectRequest(ulong id, ref UdpConnectRequest pResponse);

        [DllImport("nfapi", EntryPoint = "nf_getTCPConnInfo", CallingConvention = CallingConvention.Cdecl)]
        public static extern NfStatus GetTcpConnInfo(ulong id, ref TcpConnInfo pInfo);

        [DllImport("nfapi", EntryPoint = "nf_getUDPConnInfo", CallingConvention = CallingConvention.Cdecl)]
        public static extern NfStatus GetUdpConnInfo(ulong id, ref UdpConnInfo pInfo);

        [DllImport("nfapi", EntryPoint = "nf_getProcessNameW", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool nf_getProcessNameW(uint PID, IntPtr pBuffer, int bufferSize);

        [DllImport("nfapi", EntryPoint = "nf_getProcessNameFromKernel", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool nf_getProcessNameFromKernel(uint PID, IntPtr pBuffer, int bufferSize);

        [DllImport("nfapi", EntryPoint = "nf_adjustProcessPriviledges", CallingConvention = CallingConvention.Cdecl)]
        public static extern void AdjustProcessPrivileges();

        [DllImport("nfapi", EntryPoint = "nf_setIPEventHandler", CallingConvention = CallingConvention.Cdecl)]
        private static extern void nf_setIPEventHandler(IntPtr eventHandler);

        [DllImport("nfapi", EntryPoint = "nf_addFlowCtl", CallingConvention = CallingConvention.Cdecl)]
        public static extern NfStatus AddFlowCtl(ref FlowControl pCtx, ref uint pId);

        [DllImport("nfapi", EntryPoint = "nf_deleteFlowCtl", CallingConvention = CallingConvention.Cdecl)]
        public static extern NfStatus DeleteFlowCtl(uint id);

        [DllImport("nfapi", EntryPoint = "nf_setTCPFlowCtl", CallingConvention = CallingConvention.Cdecl)]
        public static extern NfStatus SetTcpFlowCtl(ulong id, uint ctlId);

        [DllImport("nfapi", EntryPoint = "nf_setUDPFlowCtl", CallingConvention = CallingConvention.Cdecl)]
        public static extern NfStatus SetUdpFlowCtl(ulong id, uint ctlId);

        [DllImport("nfapi", EntryPoint = "nf_modifyFlowCtl", CallingConvention = CallingConvention.Cdecl)]
        public static extern NfStatus ModifyFlowCtl(uint id, ref FlowControl pCtx);

        [DllImport("nfapi", EntryPoint = "nf_getFlowCtlStat", CallingConvention = CallingConvention.Cdecl)]
        public static extern NfStatus GetFlowCtlStat(uint id, ref StatInfo pStat);

        [DllImport("nfapi", EntryPoint = "nf_getTCPStat", CallingConvention = CallingConvention.Cdecl)]
        public static extern NfStatus GetTcpStat(ulong id, ref StatInfo pInfo);

        [DllImport("nfapi", EntryPoint = "nf_getUDPStat", CallingConvention = CallingConvention.Cdecl)]
        public static extern NfStatus GetUdpStat(ulong id, ref StatInfo pInfo);

        /// <summary>
        /// Two overloads bind to the same export. This one passes the address of a single int,
        /// which TcpSetSockOptFlag uses with optlen 4. The next one takes a caller-prepared pointer
        /// instead.
        /// </summary>
        [DllImport("nfapi", EntryPoint = "nf_tcpSetSockOpt", CallingConvention = CallingConvention.Cdecl)]
        public static extern NfStatus TcpSetSockOpt(ulong id,
            TcpSockOption level, ref int optval, int optlen);

        [DllImport("nfapi", EntryPoint = "nf_tcpSetSockOpt", CallingConvention = CallingConvention.Cdecl)]
        public static extern NfStatus TcpSetSockOpt(ulong id,
            TcpSockOption level, IntPtr optval, int optlen);

        [DllImport("nfapi", EntryPoint = "nf_addBindingRule", CallingConvention = CallingConvention.Cdecl)]
        private static extern NfStatus nf_addBindingRule(ref NF_BINDING_RULE pRule, int toHead);

        [DllImport("nfapi", EntryPoint = "nf_deleteBindingRules", CallingConvention = CallingConvention.Cdecl)]
        public static extern NfStatus nf_deleteBindingRules();

        /// <summary>
        /// Both arguments are typed object. The handler is stored as is, and deviceName is cast to
        /// string only at the final Init call, so a non-string value throws InvalidCastException
        /// after the privilege call and the allocation have already run. The method returns Init's
        /// status unchanged.
        /// </summary>
        public static NfStatus NF_INIT(object deviceName, object handler)
        {
            // The handler is stored before Init, because Init is the call that hands the callback
            // table to the native library.
            CallbackTable.eventHandler = handler;
            AdjustProcessPrivileges();

            var callbacks = new EventCallbacks
            {
                m_threadStart = CallbackTable.threadStart,
                m_threadEnd = CallbackTable.threadEnd,
                m_ipFilter = CallbackTable.ipFilter,
                m_err = CallbackTable.err,
                m_tcpCanReceive = CallbackTable.tcpCanReceive,
                m_dhcpReceived = CallbackTable.dhcpReceived,
                m_tcpSend = CallbackTable.tcpSend,
                m_udpCanReceive = CallbackTable.udpCanReceive,
                m_dnsResolved = CallbackTable.dnsResolved,
                m_tcpConnected = CallbackTable.tcpConnected,
                m_udpClosed = CallbackTable.udpClosed,
                m_tcpClosed = CallbackTable.tcpClosed,
                m_udpCreated = CallbackTable.udpCreated,
                m_udpConnectRequest = CallbackTable.udpConnectRequest,
                m_tcpCanSend = CallbackTable.tcpCanSend,
                m_udpCanSend = CallbackTable.udpCanSend
            };

            // Keeping the table in a static field keeps its members referenced. Any delegates
            // marshalled to function pointers must not be collected while native code can still
            // call them.
            eventCallbacks = callbacks;
            // Allocates an unmanaged block the size of the marshalled table. StructureToPtr then
            // copies the table into it, and Init receives that address.
            eventCallbacksPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(EventCallbacks)));
            Marshal.StructureToPtr(eventCallbacks, eventCallbacksPtr, true);
            return Init((string)deviceName, eventCallbacksPtr);
        }

        /// <summary>
        /// Makes sure the array has at least 16 bytes, enough for an IPv6 address. Null becomes a
        /// new zero-filled 16-byte array. A shorter array is copied into a new 16-byte array, so
        /// {10,0,0,1} becomes 10,0,0,1 followed by twelve zeros. An array of 16 or more bytes is
        /// left untouched. Because ip is passed by ref, the caller's field is replaced with the new
        /// array.
        /// </summary>
        public static void EnsureAddressBuffer(ref byte[] ip)
        {
            if (ip == null)
                ip = new byte[16];
            else if (ip.Length < 16)
                Array.Resize(ref ip, 16);
        }

        /// <summary>
        /// Pads the two addresses and two masks, then passes the rule by reference along with
        /// toHead. The native status is returned unchanged.
        /// </summary>
        public static NfStatus AddRuleEx(NF_RULE_EX pRule, int toHead)
        {
            EnsureAddressBuffer(ref pRule.localIpAddress);
            EnsureAddressBuffer(ref pRule.localIpAddressMask);
            EnsureAddressBuffer(ref pRule.remoteIpAddress);
            EnsureAddressBuffer(ref pRule.remoteIpAddressMask);

            return nf_addRuleEx(ref pRule, toHead);
        }

        /// <summary>
        /// Same padding as AddRuleEx for the NfRule layout. The call below resolves to the private
        /// extern because it passes the rule with ref.
        /// </summary>
        public static NfStatus nf_addRule(NfRule pRule, int toHead)
        {
            EnsureAddressBuffer(ref pRule.localIpAddress);
            EnsureAddressBuffer(ref pRule.localIpAddressMask);
            EnsureAddressBuffer(ref pRule.remoteIpAddress);
            EnsureAddressBuffer(ref pRule.remoteIpAddressMask);

            return nf_addRule(ref pRule, toHead);
        }

        /// <summary>
        /// Copies an NfRule array into one unmanaged block and hands it to nf_setRules. The
        /// argument must be an NfRule[], otherwise the cast throws before any memory is allocated.
        /// </summary>
        public static NfStatus SetRulesArray(object rules)
        {
            var ruleArray = (NfRule[])rules;
            // The block holds exactly one marshalled record per rule. An empty array gives a
            // zero-byte allocation and no loop iterations.
            var buffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(NfRule)) * ruleArray.Length);

            // Pointer arithmetic is done on a 64-bit integer, so it works for both 32-bit and
            // 64-bit pointers. With a record size of S, rule 0 is written at the buffer start,
            // rule 1 at buffer plus S, and rule 2 at buffer plus 2S.
            var address = buffer.ToInt64();
            for (var i = 0; i < ruleArray.Length; i++)
            {
                // Padding is applied to the rule taken from the array before it is written into
                // the block.
                var rule = ruleArray[i];
                EnsureAddressBuffer(ref rule.localIpAddress);
                EnsureAddressBuffer(ref rule.localIpAddressMask);
                EnsureAddressBuffer(ref rule.remoteIpAddress);
                EnsureAddressBuffer(ref rule.remoteIpAddressMask);

                // fDeleteOld is false because the freshly allocated block holds no earlier
                // structure to release.
                Marshal.StructureToPtr(rule, new IntPtr(address), false);
                address += Marshal.SizeOf(typeof(NfRule));
            }

            // The count passed to native code is the array length, matching the number of records
            // written above.
            return nf_setRules(buffer, ((Array)rules).Length);
        }

        /// <summary>
        /// Mirrors NF_INIT for IP-level events. It stores the handler, fills the receive and send
        /// entries from the IP callback holder, copies the table into a new unmanaged block and
        /// registers that block's address. Nothing is returned because the native call returns
        /// void.
        /// </summary>
        public static void RegisterIpEventHandler(object handler)
        {
            IpCallbackTable.eventHandler = handler;
            IpEventCallbacks callbacks = default(IpEventCallbacks);
            callbacks.m_ipReceive = IpCallbackTable.ipReceive;
            callbacks.m_ipSend = IpCallbackTable.ipSend;

            // save in static just to be sure it won't be released
            ipEventCallbacks = callbacks;
            ipEventCallbacksPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(IpEventCallbacks)));
            Marshal.StructureToPtr(ipEventCallbacks, ipEventCallbacksPtr, true);
            nf_setIPEventHandler(ipEventCallbacksPtr);
        }

        /// <summary>
        /// Turns a boolean into the int the socket-option export expects: true sends 1, false sends
        /// 0. The length passed is 4, the size of an int.
        /// </summary>
        public static NfStatus TcpSetSockOptFlag(ulong id, TcpSockOption option, bool enabled)
        {
            var value = 0;
            if (enabled)
                value = 1;
            return TcpSetSockOpt(id, option, ref value, Marshal.SizeOf(typeof(int)));
        }

        /// <summary>
        /// Binding rules carry three address arrays: the local address, its mask and the
        /// replacement local address. All three are padded to 16 bytes before the private extern is
        /// called.
        /// </summary>
        public static NfStatus nf_addBindingRule(NF_BINDING_RULE pRule, int toHead)
        {
            EnsureAddressBuffer(ref pRule.localIpAddress);
            EnsureAddressBuffer(ref pRule.localIpAddressMask);
            EnsureAddressBuffer(ref pRule.newLocalIpAddress);

            return nf_addBindingRule(ref pRule, toHead);
        }
    }
}
