/*
 * Builds a hardware fingerprint by joining a caller-supplied seed string with WMI properties of
 * the first disk drive and first processor, then hashing the result. GetCimProperty reads each
 * property without throwing, and ComputeHash disposes the algorithm from GetHashAlg after one use.
 * The seed and the append order both feed the hash.
 */
using System;
using System.Linq;
using System.Management;
using System.Text;
using Calmedor.Common;

namespace MachineIdentity
{
    internal static class MachineIdentifier
    {
        public static string GetHardwareId(object randomSeed)
        {
            if (randomSeed == null)
                throw new ArgumentNullException("randomSeed");

            // The cast throws InvalidCastException for a non-string seed, and different seeds give
            // different IDs for the same machine.
            var hashSource = new StringBuilder((string)randomSeed);


                using (var diskDrive = new ManagementClass("Win32_DiskDrive"))
                {
                    // Only the first instance returned is used, and no instance simply adds
                    // nothing.
                    using (var mgntObj = diskDrive.GetInstances().Cast<ManagementObject>().FirstOrDefault())
                    {
                        if (mgntObj != null)
                        {
                            hashSource.Append(GetCimProperty(mgntObj, "PNPDeviceID"));
                            hashSource.Append(GetCimProperty(mgntObj, "Signature"));
                        }
                    }
                }

                using (var processor = new ManagementClass("Win32_Processor"))
                {
                    using (var mgntObj = processor.GetInstances().Cast<ManagementObject>().FirstOrDefault())
                    {
                        if (mgntObj != null)
                        {
                            hashSource.Append(GetCimProperty(mgntObj, "ProcessorId"));
                        }
                    }
                }

            return ComputeHash(hashSource.ToString());
        }

        static string GetCimProperty(ManagementBaseObject managementObject, string id)
        {
            try
            {
                return Convert.ToString(managementObject[id]);
            }
            catch (Exception)
            {
                // A null appends nothing to the StringBuilder, so an unreadable property drops out
                // of the hash input instead of aborting.
                return null;
            }
        }

        static string ComputeHash(string str)
        {
            using (var hashAlg = GetHashAlg())
                return HashHelpers.ComputeHash(hashAlg, str);
        }

        static System.Security.Cryptography.HashAlgorithm GetHashAlg()
        {
            try
            {
                return HashHelpers.GetSha256();
            }
            catch (InvalidOperationException)
            {
                // An InvalidOperationException from HashHelpers.GetSha256 is rethrown as a plain
                // Exception carrying a resource message.
                throw new Exception(Resources.Error_OSNoCompatibleCryptoHash);
            }
        }
    }
}
