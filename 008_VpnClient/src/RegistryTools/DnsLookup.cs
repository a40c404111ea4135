/*
 * Static helpers over the local-machine registry that toggle a marker subkey, store and read
 * delimited string lists under a per-interface key chosen by IP version, and remove matching
 * profile entries from both registry views. The list readers and writer share OpenScopedKey to
 * build the key path, and UpdateMarkerKey alone uses SyncRoot.
 */
using Calmedor.Common;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using NetworkAdapters;

namespace RegistryTools
{
    internal abstract class DnsLookup
    {
        /// <summary>
        /// Serializes only the marker create/delete in UpdateMarkerKey within this process; the
        /// other methods take no lock.
        /// </summary>
        private static readonly object SyncRoot = new object();

        /// <summary>
        /// Passing false creates the marker subkey, or just opens it if it already exists. Passing
        /// true deletes it only when it is listed, so a missing marker is not an error. Throws when
        /// the parent key cannot be opened for writing.
        /// </summary>
        public static void UpdateMarkerKey(bool removeMarker)
        {
            using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(Resources.StringResources.GetString(12668), true))
            {
                if (registryKey == null)
                {
                    throw new Exception(Resources.StringResources.GetString(12752));
                }
                lock (SyncRoot)
                {
                    if (!removeMarker)
                    {
                        registryKey.CreateSubKey(Resources.StringResources.GetString(12850));
                    }
                    else if (registryKey.GetSubKeyNames().Contains(Resources.StringResources.GetString(12850)))
                    {
                        registryKey.DeleteSubKey(Resources.StringResources.GetString(12850));
                    }
                }
            }
        }

        /// <summary>
        /// Values must be a string[] at runtime, because it is cast both to
        /// ICollection&lt;string&gt; and to string[]. When IsEmptyOrWithNulls reports true, an
        /// empty string is stored instead of a joined list. The per-interface key must already
        /// exist, since the opened key is used without a null check.
        /// </summary>
        public static void SetValueList(object interfaceId, object values, IpVersion version)
        {
            using (RegistryKey registryKey = OpenScopedKey(interfaceId, version, true))
            {
                string text = ((ICollection<string>)values).IsEmptyOrWithNulls() ? "" : string.Join(Resources.StringResources.GetString(782), (string[])values);
                registryKey.SetValue(Resources.StringResources.GetString(12892), text, RegistryValueKind.String);
            }
        }

        /// <summary>
        /// Returns an empty array when the key or value is absent or holds only whitespace. Splits
        /// on both space and comma, so "a, b" yields "a", "" and "b", with an empty middle entry.
        /// </summary>
        public static string[] ReadStoredItems(object interfaceId, IpVersion version)
        {
            string text;
            using (RegistryKey registryKey = OpenScopedKey(interfaceId, version, false))
            {
                text = (string)((registryKey == null) ? null : registryKey.GetValue(Resources.StringResources.GetString(12892), ""));
            }
            if (string.IsNullOrWhiteSpace(text))
            {
                return new string[0];
            }
            return text.Split(new char[]
            {
                ' ',
                ','
            });
        }

        /// <summary>
        /// Works like ReadStoredItems but reads a different value name from the same per-interface
        /// key.
        /// </summary>
        public static string[] ReadNamedItems(object interfaceId, IpVersion version)
        {
            string text;
            using (RegistryKey registryKey = OpenScopedKey(interfaceId, version, false))
            {
                text = (string)((registryKey == null) ? null : registryKey.GetValue(Resources.StringResources.GetString(12916), ""));
            }
            if (string.IsNullOrWhiteSpace(text))
            {
                return new string[0];
            }
            return text.Split(new char[]
            {
                ' ',
                ','
            });
        }

        /// <summary>
        /// Walks both the 32-bit and 64-bit views so that entries in either view are covered. Any
        /// exception for one profile, or for a whole view, is swallowed so that the scan moves on.
        /// </summary>
        public static void ScanRegistryViews(object profileName)
        {
            RegistryView[] views = new RegistryView[]
            {
                RegistryView.Registry32,
                RegistryView.Registry64
            };
            foreach (RegistryView view in views)
            {
                try
                {
                    using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    using (RegistryKey profilesKey = baseKey.OpenSubKey(Resources.StringResources.GetString(12948), true))
                    {
                        if (profilesKey == null)
                        {
                            continue;
                        }
                        foreach (string profileKeyName in profilesKey.GetSubKeyNames())
                        {
                            try
                            {
                                using (RegistryKey profileKey = profilesKey.OpenSubKey(profileKeyName))
                                {
                                    // Convert.ToString turns a missing value into an empty string.
                                    // Matching is a case-sensitive substring test, and a
                                    // profileName that is not a string throws and skips that
                                    // profile.
                                    if (!Convert.ToString(profileKey.GetValue(Resources.StringResources.GetString(13082))).Contains((string)profileName))
                                    {
                                        continue;
                                    }
                                }
                                // Runs after the profile key handle is disposed. DeleteSubKey
                                // throws if the key has children, and the inner catch skips that
                                // profile.
                                profilesKey.DeleteSubKey(profileKeyName);
                                // Opened from the same base key, so the search stays in the view
                                // where the profile was deleted.
                                using (RegistryKey signaturesKey = baseKey.OpenSubKey(Resources.StringResources.GetString(13108), true))
                                {
                                    if (signaturesKey == null)
                                    {
                                        // This continue moves on to the next profile, not to the
                                        // next view.
                                        continue;
                                    }
                                    foreach (string signatureKeyName in signaturesKey.GetSubKeyNames())
                                    {
                                        using (RegistryKey signatureKey = signaturesKey.OpenSubKey(signatureKeyName))
                                        {
                                            if (Convert.ToString(signatureKey.GetValue(Resources.StringResources.GetString(13266))) != profileKeyName)
                                            {
                                                continue;
                                            }
                                        }
                                        signaturesKey.DeleteSubKey(signatureKeyName);
                                        // Only the first signature whose value equals the deleted
                                        // profile key name is removed for each profile.
                                        break;
                                    }
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// IPv6 selects one prefix, and any other version selects the other. The interface id is
        /// cast to string and appended directly. Returns null when the key does not exist, and the
        /// caller disposes the result.
        /// </summary>
        private static RegistryKey OpenScopedKey(object interfaceId, IpVersion version, bool writable)
        {
            string prefix = (version == IpVersion.IPv6) ? Resources.StringResources.GetString(13420) : Resources.StringResources.GetString(13292);
            return Registry.LocalMachine.OpenSubKey(string.Concat(prefix, (string)interfaceId), writable);
        }
    }
}
