/*
 * Computes a public-key pin by rebuilding the key as a sequence of an algorithm sequence and a bit
 * string holding the raw key bytes. It hashes the encoded bytes with SHA-256 and returns the hash
 * as Base64 text.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Calmedor.Common
{
    public static class X509CertificateExtensions
    {
        public static string CalculatePin(this X509Certificate cert)
        {
            X509Certificate2 cert2 = new X509Certificate2(cert);

            var data = Asn1.Sequence(new Asn1.Node[]
            {
                Asn1.Sequence(new Asn1.Node[]
                {
                    Asn1.AlgoId(cert2.GetKeyAlgorithm()),
                    ParseParameters(cert2.PublicKey.EncodedParameters.RawData)
                }),
                Asn1.BitString(cert2.PublicKey.EncodedKeyValue.RawData, 0u)
            });
            var shaEncoder = new SHA256CryptoServiceProvider();
            var hash = shaEncoder.ComputeHash(data.GetBytes());

            return Convert.ToBase64String(hash);
        }

        /// <summary>
        /// Re-wraps short-form DER parameters, taking encoded[0] as the tag. The size is the array
        /// length minus two, not encoded[1]. For example, five bytes yield the tag, length 3 and
        /// the last three bytes. Input shorter than three bytes, or with a length byte of 128 or
        /// more, becomes an ASN.1 NULL.
        /// </summary>
        private static Asn1.Node ParseParameters(byte[] encoded)
        {
            var size = encoded.Length;
            if (size < 3 || encoded[1] >= 128)
                return Asn1.Null();

            size -= 2;

            byte[] bytes = new byte[size];
            Array.Copy(encoded, 2, bytes, 0, size);

            return new Asn1.Node(encoded[0], new byte[] { (byte)size }, bytes);
        }
    }
}
