/*
 * Derives a machine identifier from a caller-supplied seed. It appends up to three property
 * values, read from the first instance of each of two WMI management classes, and hashes the
 * combined text with the algorithm from HashHelper.GetSha256. A missing instance or an unreadable
 * property adds nothing, so a hash is still produced from whatever data is available.
 */
using System;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using Calmedor.Common;

namespace Calmedor.VpnLib
{
    public abstract class MachineId
    {
        public static string Generate(string seed)
        {
            // A null seed is rejected before any WMI query runs.
            if (seed == null)
            {
                throw new ArgumentNullException(StringTable.Get(66));
            }

            var builder = new StringBuilder(seed);

            using (var managementClass = new ManagementClass(StringTable.Get(76)))
            using (var instance = managementClass.GetInstances().Cast<ManagementObject>().FirstOrDefault())
            {
                // If a class has no instances, its properties are skipped and the hash depends
                // only on the remaining parts.
                if (instance != null)
                {
                    builder.Append(GetPropertyValue(instance, StringTable.Get(110)));
                    builder.Append(GetPropertyValue(instance, StringTable.Get(136)));
                }
            }

            using (var managementClass = new ManagementClass(StringTable.Get(148)))
            using (var instance = managementClass.GetInstances().Cast<ManagementObject>().FirstOrDefault())
            {
                if (instance != null)
                {
                    builder.Append(GetPropertyValue(instance, StringTable.Get(182)));
                }
            }

            // Values are joined without separators, so seed "a" with parts "b" and "c" hashes the
            // same text, "abc", as seed "ab" with parts "c" and empty.
            return ComputeHash(builder.ToString());
        }

        private static string GetPropertyValue(ManagementBaseObject instance, string propertyName)
        {
            try
            {
                return Convert.ToString(instance[propertyName]);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string ComputeHash(string value)
        {
            using (HashAlgorithm algorithm = CreateHashAlgorithm())
            {
                return HashHelper.ComputeHash(algorithm, value);
            }
        }

        private static HashAlgorithm CreateHashAlgorithm()
        {
            try
            {
                return HashHelper.GetSha256();
            }
            catch (InvalidOperationException)
            {
                throw new Exception(StringTable.Get(210));
            }
        }
    }
}
