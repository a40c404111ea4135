/*
 * Creates SHA-256 and SHA-1 hash algorithm objects and turns strings or streams into lowercase hex
 * digests; string input is hashed as its UTF-8 bytes.
 */
namespace Calmedor.Common
{
    using System;
    using System.IO;
    using System.Security.Cryptography;
    using System.Text;

    public static class HashHelper
    {
        public static HashAlgorithm GetSha256()
        {
            HashAlgorithm algorithm;
            // If the CryptoServiceProvider implementation cannot be created, the managed SHA-256
            // implementation is returned instead.
            try
            {
                algorithm = new SHA256CryptoServiceProvider();
            }
            catch (Exception)
            {
                algorithm = new SHA256Managed();
            }
            return algorithm;
        }

        public static HashAlgorithm GetSha1()
        {
            return new SHA1CryptoServiceProvider();
        }

        public static string ComputeHash(this HashAlgorithm algorithm, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);

            return ToHexString(algorithm.ComputeHash(bytes));
        }

        public static string ComputeHash(this HashAlgorithm algorithm, Stream stream)
        {
            return ToHexString(algorithm.ComputeHash(stream));
        }

        private static string ToHexString(byte[] bytes)
        {
            // BitConverter gives "0A-FF"; removing the dashes and lowering the case yields "0aff",
            // two characters per byte.
            return BitConverter.ToString(bytes).Replace("-", @"").ToLower();
        }
    }
}
