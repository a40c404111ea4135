using System;
using System.ServiceModel;
using System.Configuration.Install;
using System.ServiceProcess;
using System.Xml.Serialization;


namespace NativeHandles
{
    /// <summary>
    /// Owns one Win32 handle and closes it on Dispose, so the handle must not be closed elsewhere
    /// while this instance holds it.
    /// </summary>
    class NativeHandle : IDisposable
    {
        // Private IntPtr to hold win32 handle
        private IntPtr m_HWND;

        /// <summary>
        /// SetLastError lets callers read the Win32 error code after a failed close.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        // Returns an instance that holds no handle
        public static NativeHandle ProcessCloserDef { get { return new NativeHandle(IntPtr.Zero); } }

        // Constructor accepting a IntPtr to win32 handle
        public NativeHandle(IntPtr hwnd)
        {
            m_HWND = hwnd;
        }

        // Returns the win32 handle
        public IntPtr GetHandle()
        {
            return m_HWND;
        }
        // Determines if the handle is unset
        public bool IsInvalid()
        {
            return m_HWND == IntPtr.Zero;
        }

        // Dispose method to close open handle
        public void Dispose()
        {
            // IntPtr.Zero means no handle, so disposing a ProcessCloserDef instance never calls
            // CloseHandle.
            if (!IsInvalid())
            {
                CloseHandle(GetHandle());
            }
        }
    }
}
