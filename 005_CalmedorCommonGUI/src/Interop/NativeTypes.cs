using System;
using System.Runtime.InteropServices;

namespace Calmedor.Common.GUI.Interop
{
	/// <summary>Flags of SetThreadExecutionState (winbase.h).</summary>
	[Flags]
	internal enum ExecutionState : uint
	{
		EsSystemRequired = 0x00000001,
		EsDisplayRequired = 0x00000002,
		EsContinuous = 0x80000000
	}

	/// <summary>SHSTOCKICONID values of the stock icons SystemImages names.</summary>
	internal enum StockIconId
	{
		Help = 23,
		Warning = 78,
		Info = 79,
		Error = 80,
		Shield = 77
	}

	/// <summary>SHGSI flags of SHGetStockIconInfo.</summary>
	[Flags]
	internal enum StockIconOptions : uint
	{
		Icon = 0x000000100,
		Small = 0x000000001,
		Large = 0x000000000
	}

	/// <summary>SHSTOCKICONINFO, filled by SHGetStockIconInfo.</summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	internal struct StockIconInfo
	{
		internal uint StructureSize;
		internal IntPtr Handle;
		internal int ImageIndex;
		internal int Identifier;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
		internal string Path;
	}
}
