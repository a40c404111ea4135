// Stand-in for the interop assembly of the Windows Network List Manager COM type library (NETWORKLIST,
// netlistmgr.dll), which no registry serves. The GUI creates the manager from its CLSID and reads
// IsConnectedToInternet; the slots before it are declared so that the property sits at its place in the
// interface's table. Windows answers the call; nothing here computes it.
using System;
using System.Runtime.InteropServices;

namespace NETWORKLIST
{
    [ComImport]
    [Guid("DCB00000-570F-4A9B-8D69-199FDBA5723B")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface INetworkListManager
    {
        [return: MarshalAs(UnmanagedType.Interface)]
        object GetNetworks(int flags);

        [return: MarshalAs(UnmanagedType.Interface)]
        object GetNetwork(Guid networkId);

        [return: MarshalAs(UnmanagedType.Interface)]
        object GetNetworkConnections();

        [return: MarshalAs(UnmanagedType.Interface)]
        object GetNetworkConnection(Guid networkConnectionId);

        bool IsConnectedToInternet { get; }
    }
}
