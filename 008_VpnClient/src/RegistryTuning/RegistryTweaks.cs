/*
 * Reads and writes values under HKEY_LOCAL_MACHINE. Every key path, value name and separator is
 * fetched by numeric id through LookupResourceString. WriteJoinedStringValue, ReadStringList and
 * WriteDwordValue each append a caller-supplied name to one shared base path, so the first two
 * work as a pair. ApplySystemProfile keeps a one-time backup of an entry before overwriting it.
 * RemoveObsoleteEntries either restores a value stored under that same backup name id or deletes a
 * subtree. No call order is enforced between the methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Calmedor.Common;
using Microsoft.Win32;

namespace RegistryTuning
{
    internal static class RegistryTweaks
    {
        /// <summary>
        /// Only SetSubKeyPresence takes this lock, so it serializes that create or delete within
        /// this process and nothing else.
        /// </summary>
        private static readonly object SyncRoot = new object();

        public static void SetSubKeyPresence(bool delete)
        {
            // Before Vista the method returns without touching the registry.
            if (!OSVersionHelper.IsWindowsVistaOrGreater)
                return;

            using (var key = Registry.LocalMachine.OpenSubKey(LookupResourceString(15778), true))
            {
                // A missing parent key throws, whereas RemoveObsoleteEntries treats a missing key
                // as nothing to do.
                if (key == null)
                    throw new Exception(LookupResourceString(15862));

                lock (SyncRoot)
                {
                    if (!delete)
                    {
                        // CreateSubKey opens an existing subkey instead of failing, so repeated
                        // calls with false are harmless.
                        key.CreateSubKey(LookupResourceString(15960));
                        return;
                    }

                    // Checking the name list first avoids the exception DeleteSubKey raises when
                    // the subkey is absent.
                    if (key.GetSubKeyNames().Contains(LookupResourceString(15960)))
                        key.DeleteSubKey(LookupResourceString(15960));
                }
            }
        }

        public static void WriteJoinedStringValue(string name, string[] values)
        {
            // The name is appended directly, and no separator is added here.
            using (var key = Registry.LocalMachine.CreateSubKey(LookupResourceString(16002) + name))
            {
                // When IsEmptyOrWithNulls holds, an empty string is stored, and ReadStringList
                // turns it back into an empty array.
                var text = ICollectionExtensions.IsEmptyOrWithNulls<string>(values)
                    ? ""
                    : string.Join(LookupResourceString(1788), values);
                key.SetValue(LookupResourceString(16130), text, RegistryValueKind.String);
            }
        }

        public static string[] ReadStringList(string name)
        {
            string text;
            using (var key = Registry.LocalMachine.OpenSubKey(LookupResourceString(16002) + name))
            {
                // A missing key gives null and a missing value gives "", so both end as an empty
                // array. A non-string value makes the cast throw.
                text = key != null ? (string)key.GetValue(LookupResourceString(16130), "") : null;
            }

            if (string.IsNullOrWhiteSpace(text))
                return new string[0];

            // Splits on spaces and commas whatever separator was used to join. Adjacent separators
            // give empty entries, for example "a, b" becomes "a", "" and "b".
            return text.Split(new[] { ' ', ',' });
        }

        public static void WriteDwordValue(string name, int value)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(LookupResourceString(16002) + name))
            {
                key.SetValue(LookupResourceString(16154), value, RegistryValueKind.DWord);
            }
        }

        public static void ApplySystemProfile(int value)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(LookupResourceString(16164)))
            {
                // These two fixed DWORDs are rewritten on every call.
                key.SetValue(LookupResourceString(16296), 2048, RegistryValueKind.DWord);
                key.SetValue(LookupResourceString(16324), 33, RegistryValueKind.DWord);

                // The backup is taken only once. If the current value is absent, the backup
                // becomes 0. If it is present and no backup exists, it is copied. If the current
                // value is 5 on the first call, the backup is 5, and later calls keep 5.
                var previousValue = key.GetValue(LookupResourceString(16358));
                if (previousValue == null)
                    key.SetValue(LookupResourceString(16384), 0);
                else if (key.GetValue(LookupResourceString(16384)) == null)
                    key.SetValue(LookupResourceString(16384), previousValue, RegistryValueKind.DWord);

                key.SetValue(LookupResourceString(16358), value, RegistryValueKind.DWord);
            }
        }

        public static void RemoveObsoleteEntries()
        {
            using (var rootKey = Registry.LocalMachine.OpenSubKey(LookupResourceString(16426), true))
            {
                if (rootKey == null)
                    return;

                using (var backupKey = rootKey.OpenSubKey(LookupResourceString(16534), true))
                {
                    if (backupKey == null)
                        return;

                    // A missing backup counts as 0. A nonzero backup is written back as the
                    // current value, and the subtree is left alone.
                    var savedValue = Convert.ToInt32(backupKey.GetValue(LookupResourceString(16384), 0));
                    if (savedValue != 0)
                    {
                        rootKey.SetValue(LookupResourceString(16358), savedValue, RegistryValueKind.DWord);
                        return;
                    }

                    // With throwOnMissingSubKey set to false, an absent subtree is not an error.
                    rootKey.DeleteSubKeyTree(LookupResourceString(16560), false);
                }
            }
        }

        public static void PrioritizeMultiStringEntry()
        {
            using (var key = Registry.LocalMachine.CreateSubKey(LookupResourceString(16582)))
            {
                var entries = (string[])key.GetValue(LookupResourceString(16680), null);
                // Returns when the value is missing or empty, or when the first entry already
                // contains the marker. A non-multi-string value makes the cast throw.
                if (entries == null || entries.Length == 0 || entries[0].Contains(LookupResourceString(16692)))
                    return;

                List<string> list = entries.ToList();
                // Moves the first match to the front and keeps the other entries in order, so "x",
                // "y-m", "z" becomes "y-m", "x", "z".
                var index = list.FindIndex(s => s.Contains(LookupResourceString(16692)));
                if (index < 0)
                    return;

                var entry = list[index];
                list.RemoveAt(index);
                list.Insert(0, entry);
                entries = list.ToArray();

                key.SetValue(LookupResourceString(16680), entries, RegistryValueKind.MultiString);
            }
        }

        public static void PurgeMatchingSubKeys(string text)
        {
            // Both registry views are scanned, so the purge covers the 32-bit and the 64-bit
            // copies of the keys.
            var views = new[] { RegistryView.Registry32, RegistryView.Registry64 };
            foreach (var view in views)
            {
                try
                {
                    using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    using (var profilesKey = baseKey.OpenSubKey(LookupResourceString(16714), true))
                    {
                        if (profilesKey == null)
                            continue;

                        foreach (var profileName in profilesKey.GetSubKeyNames())
                        {
                            // Failures are swallowed per profile, so one unreadable subkey does
                            // not stop the rest.
                            try
                            {
                                using (var profileKey = profilesKey.OpenSubKey(profileName))
                                {
                                    // This is a case-sensitive substring test. A missing value
                                    // converts to "".
                                    if (!Convert.ToString(profileKey.GetValue(LookupResourceString(16848))).Contains(text))
                                        continue;
                                }

                                // The profile is deleted before its signatures are searched. If
                                // the signatures key is missing, the loop moves on to the next
                                // profile.
                                profilesKey.DeleteSubKey(profileName);

                                using (var signaturesKey = baseKey.OpenSubKey(LookupResourceString(16874), true))
                                {
                                    if (signaturesKey == null)
                                        continue;

                                    foreach (var signatureName in signaturesKey.GetSubKeyNames())
                                    {
                                        using (var signatureKey = signaturesKey.OpenSubKey(signatureName))
                                        {
                                            // Only the first signature whose value equals the
                                            // profile name is deleted.
                                            if (Convert.ToString(signatureKey.GetValue(LookupResourceString(17032))) != profileName)
                                                continue;
                                        }

                                        signaturesKey.DeleteSubKey(signatureName);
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
        /// Every path and name comes from ResourceLookup.SwsjsN254q by id, cast to string.
        /// </summary>
        private static string LookupResourceString(int id)
        {
            return (string)ResourceLookup.SwsjsN254q(id);
        }
    }
}
