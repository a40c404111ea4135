/*
 * Adds a Process extension that returns the full path of the process's executable. It asks
 * QueryFullProcessImageName through the process handle and returns null when that call reports
 * failure.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Calmedor.Common.Logging;

namespace Calmedor.Common
{
    public static class ProcessExtensions
    {
        [DllImport("kernel32.dll")]
        private static extern bool QueryFullProcessImageName([In] IntPtr hProcess, [In] uint dwFlags, [Out] StringBuilder lpFileName, [Out, In] ref uint lpdwSize);

        /// <summary>
        /// buffer sets the starting StringBuilder capacity in characters, so a longer path makes
        /// the native call fail and this method return null.
        /// </summary>
        public static string GetMainModuleFileName(this Process process, int buffer = 1024)
        {
            var fileNameBuilder = new StringBuilder(buffer);
            var bufferLength = (uint)fileNameBuilder.Capacity + 1;
            try
            {
                // Flag 0 asks for a Win32-style path rather than a native device path.
                return QueryFullProcessImageName(process.Handle, 0, fileNameBuilder, ref bufferLength) ? fileNameBuilder.ToString() : null;
            }
            catch (TypeLoadException)
            {
                // Where kernel32 is not there (Mono on Linux) the runtime reads the path itself.
                return process.MainModule.FileName;
            }
        }
    }
}
