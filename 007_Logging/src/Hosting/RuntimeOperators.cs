using System;
using System.Runtime.InteropServices;
using NativeHandles;

namespace Hosting
{
    /// <summary>
    /// The Windows session calls the service makes: the token of the user at the console, and starting a
    /// program on that user's desktop.
    /// </summary>
    internal static class RuntimeOperators
    {
        /// <summary>
        /// The primary token of the user logged on at the console; an empty handle while nobody is.
        /// </summary>
        public static SafeNativeHandle GetConsoleUserToken()
        {
            return WTSQueryUserToken(WTSGetActiveConsoleSessionId(), out var token)
                ? new SafeNativeHandle(token)
                : SafeNativeHandle.CreateEmpty();
        }

        /// <summary>
        /// Starts the command line as the token's user on the interactive desktop; returns the process id, or
        /// 0 when the start failed.
        /// </summary>
        public static int StartProcessAsUser(string commandLine, SafeNativeHandle userToken)
        {
            if (!CreateEnvironmentBlock(out var environment, userToken.Handle, false))
                environment = IntPtr.Zero;
            try
            {
                var startup = new StartupInfo { cb = Marshal.SizeOf(typeof(StartupInfo)), lpDesktop = @"winsta0\default" };
                if (!CreateProcessAsUser(userToken.Handle, null, commandLine, IntPtr.Zero, IntPtr.Zero, false,
                        CreateUnicodeEnvironment, environment, null, ref startup, out var process))
                    return 0;
                CloseHandle(process.hThread);
                CloseHandle(process.hProcess);
                return process.dwProcessId;
            }
            finally
            {
                if (environment != IntPtr.Zero)
                    DestroyEnvironmentBlock(environment);
            }
        }

        private const uint CreateUnicodeEnvironment = 0x400;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct StartupInfo
        {
            public int cb;
            public string lpReserved, lpDesktop, lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct ProcessInformation
        {
            public IntPtr hProcess, hThread;
            public int dwProcessId, dwThreadId;
        }

        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessAsUser(IntPtr token, string applicationName, string commandLine, IntPtr processAttributes,
            IntPtr threadAttributes, bool inheritHandles, uint creationFlags, IntPtr environment, string currentDirectory,
            ref StartupInfo startupInfo, out ProcessInformation processInformation);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool DestroyEnvironmentBlock(IntPtr environment);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);
    }
}
