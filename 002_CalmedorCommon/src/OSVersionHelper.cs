/*
 * Answers whether the running Windows is at least a given version by asking the native
 * VerifyVersionInfo API. The numeric overload fills an OsVersionInfoEx and passes the two static
 * masks, which are built on first use and then reused. The KnownOS overload looks up fixed major,
 * minor and service-pack numbers in the helpers table. It caches each answer on that table's
 * VersionCheck entry, so each known version is queried natively once per process. The three
 * properties are shortcuts over that cached path.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Calmedor.Common
{
    public abstract class OSVersionHelper
    {
        /// <summary>
        /// Maps each KnownOS to the version numbers it stands for, for example Windows7SP1 to major
        /// 6, minor 1, service pack 1; the entries also carry the cached results, so this static
        /// table is the process-wide cache.
        /// </summary>
        static readonly IDictionary<KnownOS, VersionCheck> helpers = new Dictionary<KnownOS, VersionCheck>() 
        { 
            { KnownOS.Windows10, new VersionCheck(10, 0, 0) }, 
            { KnownOS.Windows8Point1, new VersionCheck(6, 3, 0) }, 
            { KnownOS.Windows8, new VersionCheck(6, 2, 0) }, 
            { KnownOS.Windows7SP1, new VersionCheck(6, 1, 1) }, 
            { KnownOS.Windows7, new VersionCheck(6, 1, 0) }, 
            { KnownOS.WindowsVistaSP2, new VersionCheck(6, 0, 2) }, 
            { KnownOS.WindowsVistaSP1, new VersionCheck(6, 0, 1) }, 
            { KnownOS.WindowsVista, new VersionCheck(6, 0, 0) }, 
            { KnownOS.WindowsXPSP3, new VersionCheck(5, 1, 3) }, 
            { KnownOS.WindowsXPSP2, new VersionCheck(5, 1, 2) }, 
            { KnownOS.WindowsXPSP1, new VersionCheck(5, 1, 1) }, 
            { KnownOS.WindowsXP, new VersionCheck(5, 1, 0) }, 
        };
        
        /// <summary>
        /// Built once and shared by every call, because the comparison rule (greater or equal on
        /// major, minor and service pack) never changes.
        /// </summary>
        static ulong? conditionMask;
        static uint? typeMask;
        
        [DllImport("kernel32.dll")]
        static extern ulong VerSetConditionMask(ulong dwlConditionMask, uint dwTypeBitMask, byte dwConditionMask);
        
        [DllImport("kernel32.dll")]
        static extern bool VerifyVersionInfo(ref OsVersionInfoEx v1, uint dwTypeMask, ulong dwlConditionMask);
        
        /// <summary>
        /// Only the major, minor and service-pack fields are compared; the build number and the
        /// other struct fields are left at zero and ignored because the type mask does not name
        /// them.
        /// </summary>
        public static bool IsWindowsVersionOrGreater(uint majorVersion, uint minorVersion, ushort servicePackMajor) {
            var osVersionInfo = new OsVersionInfoEx();
            // The native API reads the struct size from this first field to tell which structure
            // layout it was given.
            osVersionInfo.dwOSVersionInfoSize = (uint)Marshal.SizeOf(typeof(OsVersionInfoEx));
            osVersionInfo.dwMajorVersion = majorVersion;
            osVersionInfo.dwMinorVersion = minorVersion;
            osVersionInfo.wServicePackMajor = servicePackMajor;
            
            if (conditionMask == null) {
                // greater than or equal
                conditionMask = VerSetConditionMask(VerSetConditionMask(VerSetConditionMask(0, 2 /*VER_MAJORVERSION*/, 3 /*VER_GREATER_EQUAL*/), 1 /*VER_MINORVERSION*/, 3 /*VER_GREATER_EQUAL*/), 32 /*VER_SERVICEPACKMAJOR*/, 3 /*VER_GREATER_EQUAL*/);
            }
            if (typeMask == null) {
                // 2 | 1 | 32 gives 35, the same three fields whose conditions are set in
                // conditionMask, so the API compares exactly those fields.
                typeMask = 0x00000002 | 0x00000001 | 0x00000020;
            }
            
            return VerifyVersionInfo(ref osVersionInfo, typeMask.Value, conditionMask.Value);
        }
        
        /// <summary>
        /// A value not in helpers, such as a cast (KnownOS)42, raises KeyNotFoundException from the
        /// lookup, which is rethrown as ArgumentException.
        /// </summary>
        public static bool IsWindowsVersionOrGreater(KnownOS os) {
            try {
                var helper = helpers[os];
                
                // A null Result means this version has not been checked yet; after the first query
                // the stored bool is returned without calling native code again.
                if (helper.Result == null) {
                    helper.SetResult(IsWindowsVersionOrGreater(helper.MajorVersion, helper.MinorVersion, helper.ServicePackMajor));
                }
                
                return helper.Result.Value;
            }
            catch (KeyNotFoundException ex) {
                throw new ArgumentException(@"invalid enum value", ex);
            }
        }
        
        /// <summary>
        /// Ordered from oldest to newest, but lookups go through helpers, so the numeric values
        /// only serve as dictionary keys.
        /// </summary>
        public enum KnownOS
        {
            WindowsXP = 0, 
            WindowsXPSP1, 
            WindowsXPSP2, 
            WindowsXPSP3, 
            WindowsVista, 
            WindowsVistaSP1, 
            WindowsVistaSP2, 
            Windows7, 
            Windows7SP1, 
            Windows8, 
            Windows8Point1, 
            Windows10, 
        }
        
        public static bool IsWindows7OrGreater {
            get { return IsWindowsVersionOrGreater(KnownOS.Windows7); }
        }
        
        public static bool IsWindows10OrGreater {
            get { return IsWindowsVersionOrGreater(KnownOS.Windows10); }
        }
        
        public static bool IsWindows8OrGreater {
            get { return IsWindowsVersionOrGreater(KnownOS.Windows8); }
        }
        
        /// <summary>
        /// Passed by ref to VerifyVersionInfo, so its fields must stay in this order and with these
        /// types to line up with the native version structure.
        /// </summary>
        struct OsVersionInfoEx
        {
            public uint dwOSVersionInfoSize;
            public uint dwMajorVersion;
            public uint dwMinorVersion;
            public uint dwBuildNumber;
            public uint dwPlatformId;
            
            /// <summary>
            /// Marshaled as a fixed 128-character inline buffer, which keeps the fields after it at
            /// the offsets the native structure expects.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szCSDVersion;
            
            public ushort wServicePackMajor;
            public ushort wServicePackMinor;
            public ushort wSuiteMask;
            public byte wProductType;
            public byte wReserved;
        }

        /// <summary>
        /// Holds one table entry's version numbers and its lazily filled answer; the numbers are
        /// set only in the constructor.
        /// </summary>
        sealed class VersionCheck
        {
            public uint MajorVersion { get; private set; }
            public uint MinorVersion { get; private set; }
            public ushort ServicePackMajor { get; private set; }
            
            public bool? Result { get; private set; }
            
            public void SetResult(bool? result) { Result = result; }
            
            public VersionCheck(uint majorVersion, uint minorVersion, ushort servicePackMajor) {
                MajorVersion = majorVersion; MinorVersion = minorVersion; ServicePackMajor = servicePackMajor;
            }
        }
    }
}
