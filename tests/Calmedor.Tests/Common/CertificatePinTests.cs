using System;
using System.Security.Cryptography.X509Certificates;
using Calmedor.Common;
using Xunit;

namespace Calmedor.Tests.Common
{
    public class CertificatePinTests
    {
        // Self-signed test certificates; each pin is the Base64 SHA-256 of the key's DER SubjectPublicKeyInfo, as openssl gives it.
        [Theory]
        [InlineData("MIICAjCCAWugAwIBAgIUNS2qx4qcXmTMGdpJ35lMbtmLM94wDQYJKoZIhvcNAQELBQAwEzERMA8GA1UEAwwIcGluLXRlc3QwHhcNMjYxMjEzMTA0MTM1WhcNMzYxMjEwMTA0MTM1WjATMREwDwYDVQQDDAhwaW4tdGVzdDCBnzANBgkqhkiG9w0BAQEFAAOBjQAwgYkCgYEAxpIDfRT7DCzpDe13CpG5UAzEwgEPgW0pu39p2t88lYg7dlxkKL5x7PmRb0FxLcBEdvKNmgeGf6xc5C+SOJP69FoRY2TquB5nRYdn1ul7WV/cw1a2UXJtGrW6RpMX5Ko4vmv76IbC4lIWlKJVVCkKRxxG4DZg8cQ8R++71piH6wECAwEAAaNTMFEwHQYDVR0OBBYEFPVCj+oVxCHmNrU2fvKysETcLjFAMB8GA1UdIwQYMBaAFPVCj+oVxCHmNrU2fvKysETcLjFAMA8GA1UdEwEB/wQFMAMBAf8wDQYJKoZIhvcNAQELBQADgYEAI6/CNm6FeGDtudwEklPVJD/frTI4pNiNsR1gJFTuX9QsTfjYzpGzIVnTqtVfket54rJYibAEvV7bUDQUe9Mf4Jx8jWTc86IQzLPZ52BH6V6HVAGNhnxC6FpmaS0i8qPBvW7+2AKI2g2+ny7RqvpRNauvSqQbIhYLcWYzhsRYrJc=", "7cEOjEF091+P+tM5LhZpBempS2tAUo2Xh1AvALsH46c=")]
        [InlineData("MIIBezCCASGgAwIBAgIUIyawZmYrHF/BGUQTCEd6jxtwrWcwCgYIKoZIzj0EAwIwEzERMA8GA1UEAwwIcGluLXRlc3QwHhcNMjYxMjEzMTA0MTM1WhcNMzYxMjEwMTA0MTM1WjATMREwDwYDVQQDDAhwaW4tdGVzdDBZMBMGByqGSM49AgEGCCqGSM49AwEHA0IABPlXzq7C3I2yQdo1MGp4kR/T/7rpfa2HPpT21QUS44wYqBNUWX4pKsx1YvBpFVCwTNy56jX6MW2Bs8eapRBS+K+jUzBRMB0GA1UdDgQWBBS8kwzvD5iiKxb6aPxoqkQNFZEN+jAfBgNVHSMEGDAWgBS8kwzvD5iiKxb6aPxoqkQNFZEN+jAPBgNVHRMBAf8EBTADAQH/MAoGCCqGSM49BAMCA0gAMEUCIB+RcbRCCy/jam4y4eGMgJBd8LGPilMQlXn6t/zboz8dAiEA2tuK8D8Wft0MKkcNHNMSouy/HgYaYow/sv9VmmtRN+o=", "U7pMRPZtl+MliRUh1v0mv/cVaEjBIAKc0n0izWUCsBY=")]
        public void PinIsTheHashOfTheSubjectPublicKeyInfo(string certificate, string pin)
        {
            Assert.Equal(pin, new X509Certificate2(Convert.FromBase64String(certificate)).CalculatePin());
        }
    }
}
