// Declaration of the Windows Script Host COM interop (the IWshRuntimeLibrary type library of WScript.Shell), which
// no registry here serves. Only the members the GUI's Calmedor.Common.Core.ShortcutHelper calls to write and read
// the start-up folder shortcut, declared as dispatch interfaces so that each call reaches the COM object by its
// member name. The COM object exists only on Windows, where it does the work.
using System.Runtime.InteropServices;

namespace IWshRuntimeLibrary
{
    /// <summary>The shell object created from the ProgID WScript.Shell.</summary>
    [ComImport, Guid("41904400-BE18-11D3-A28B-00104BD35090"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface WshShell
    {
        /// <summary>A shortcut object for the .lnk path; nothing is written until its Save.</summary>
        [return: MarshalAs(UnmanagedType.IDispatch)]
        object CreateShortcut(string PathLink);
    }

    [ComImport, Guid("F935DC23-1CF0-11D0-ADB9-00C04FD58A0B"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IWshShortcut
    {
        string TargetPath { get; set; }

        string Arguments { get; set; }

        void Save();
    }
}
