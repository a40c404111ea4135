namespace WlanScan
{
    internal abstract partial class WlanNative
    {
        private partial struct NetworkList
        {
            /// <summary>Reads a WLAN_INTERFACE_INFO_LIST: the item count, the current index, then the entries.</summary>
            public NetworkList(nint listPointer)
            {
                NumberOfItems = (uint)ReadInt32At(listPointer, 0);
                Index = (uint)ReadInt32At(listPointer, 4);
                Networks = new AvailableNetwork[(int)NumberOfItems];
                for (int i = 0; i < NumberOfItems; i++)
                    Networks[i] = System.Runtime.InteropServices.Marshal.PtrToStructure<AvailableNetwork>(listPointer + 8 + System.Runtime.InteropServices.Marshal.SizeOf<AvailableNetwork>() * i);
            }
        }
    }

    // The wlanapi.h enumerations that WlanNative's calls and structures use, with their Windows values.
    internal enum WlanOpcodeValueType
    {
        wlan_intf_opcode_current_connection = 7
    }

    internal enum WlanInterfaceState
    {
        wlan_interface_state_not_ready = 0,
        wlan_interface_state_connected = 1
    }

    internal enum WlanConnectionMode
    {
    }

    internal enum Dot11BssType
    {
    }

    internal enum Dot11PhyType
    {
    }

    internal enum Dot11AuthAlgorithm
    {
    }

    internal enum Dot11CipherAlgorithm
    {
    }
}
