using System;
using System.Runtime.InteropServices;
using System.Security;

namespace Calmedor.Common
{
    internal static class SecureStringExtensions
    {
        /// <summary>The password a PasswordBox holds, as the plain string the sign-in sends.</summary>
        public static string ToUnsecureString(this SecureString value)
        {
            if (value == null)
                return null;
            IntPtr text = IntPtr.Zero;
            try
            {
                text = Marshal.SecureStringToGlobalAllocUnicode(value);
                return Marshal.PtrToStringUni(text);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(text);
            }
        }
    }
}
