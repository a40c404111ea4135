/*
 * Creates SHA-256 or SHA-1 hash objects and adds extension methods that hash a UTF-8 string or a
 * stream into lowercase hex text. Callers obtain an algorithm here, then call ComputeHash on it.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using System.Runtime.CompilerServices;

namespace Calmedor.Common
{
    public static class HashHelpers
    {
	[MethodImpl(MethodImplOptions.NoInlining)]
        public static HashAlgorithm GetSha256()
        {
            // If building the provider-backed SHA-256 throws for any reason, the exception is
            // swallowed and the managed implementation is returned instead.
            try {
                return new SHA256CryptoServiceProvider();
            }
            catch(Exception ex) {
                return new SHA256Managed();
            }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static HashAlgorithm GetSha1() {
            return new SHA1CryptoServiceProvider();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string ComputeHash( this HashAlgorithm o, string s) {
            var e = Encoding.UTF8;
            byte[] data = e.GetBytes(s);
            var hash = o.ComputeHash(data);
            // BitConverter yields text such as "AB-01"; stripping dashes and lowercasing turns it
            // into "ab01".
            return BitConverter.ToString(hash).Replace("-", string.Empty).ToLower();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string ComputeHash( this HashAlgorithm o, Stream s) {
            var hash = o.ComputeHash(s);
            return BitConverter.ToString(hash).Replace("-", string.Empty).ToLower();
        }
    }
}
