/*
 * Turns a name into a workspace entry by looking up a registry key under HKEY_CLASSES_ROOT, formed
 * from the name plus a resource suffix, and reading the key's default value as a command line. Two
 * regular expressions cut the executable path out of that command, and GetFullPath makes it
 * absolute. The entry's display name is then taken from the file's version description or, failing
 * that, its file name. Most members below are thin object-typed wrappers over registry, regex,
 * string, file and version APIs that the main methods call.
 */
using System;
using System.Diagnostics;
using Projects;

namespace ObjectExtensions
{
    internal static class FileHelpers
    {
        public static WorkspaceItem ToFileEntry(this object name)
        {
            // A null result, meaning no key or no default value, is returned unchanged; exceptions
            // from building the entry are not caught here.
            var result = FindFileEntry(name);
            bool flag = result != null;
            bool flag2 = flag;
            if (flag2)
            {
                // Runs after BuildFileEntry has set Path, so the name is derived from the resolved
                // absolute path.
                result.Name = GetFileDescription(result.Path);
            }
            return result;
        }

        private static WorkspaceItem FindFileEntry(object name)
        {
            string text = (string)name + ResourceLoader.StringResources.GetString(27644);
            // OpenSubKey returns null when the key is absent, which the check below handles.
            var registryKey = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(text);
            WorkspaceItem result;
            try
            {
                object obj;
                if (registryKey != null && GetRegistryValue(registryKey, "") != null)
                {
                    // Reads the key's default value; a key with no default value yields a null
                    // entry, and the key is still disposed by the finally block.
                    obj = WrapFileEntry(GetRegistryValue(registryKey, "").ToString());
                }
                else
                {
                    obj = null;
                }
                result = (WorkspaceItem)obj;
            }
            finally
            {
                // The key is disposed even when BuildFileEntry throws, and that exception still
                // propagates to the caller.
                if (registryKey != null)
                {
                    DisposeObject(registryKey);
                }
            }
            return result;
        }

        public static WorkspaceItem BuildFileEntry(this object command)
        {
            WorkspaceItem result;
            try
            {
                // The path is extracted first and then resolved, so a relative extracted path is
                // made absolute against the process's current directory.
                result = new WorkspaceItem
                {
                    Path = (string)ResolveFullPath(GetPathPart(command))
                };
            }
            catch (Exception ex)
            {
                ((System.Collections.IDictionary)GetExceptionData(ex)).Add(ResourceLoader.StringResources.GetString(27686), command);
                // The bare throw keeps the original stack trace; the failing command travels with
                // the exception in its Data dictionary under a resource-string key.
                throw;
            }
            return result;
        }

        private static string ExtractExecutablePath(this object command)
        {
            var match = (System.Text.RegularExpressions.Match)MatchPattern(command, ResourceLoader.StringResources.GetString(27718));
            if (match.Success)
            {
                // For example, a match at index 5 keeps the text from index 4 onward.
                int start = match.Index;
                // Starts one character before the match, or at the match when it opens the
                // command.
                command = SubstringFrom(command, Math.Max(0, start - 1));
            }
            // This second search runs on the possibly trimmed string, so its index is relative to
            // that text: an end match at index 10 with length 4 keeps the first 14 characters.
            var endMatch = (System.Text.RegularExpressions.Match)MatchPattern(command, LookupString(27728));
            if (IsGroupSuccess(endMatch))
            {
                int end = GetCaptureIndex(endMatch);
                // Keeps everything up to the end of the end match.
                command = SubstringRange(command, 0, end + endMatch.Length);
            }
            return (string)command;
        }

        public static string GetFileDescription(this object path)
        {
            string result;
            // File.Exists returns false rather than throwing for a missing or malformed path,
            // which drops straight to the file-name fallback.
            if (System.IO.File.Exists((string)path))
            {
                var versionInfo = (FileVersionInfo)GetVersionInfo(path);
                string fileDescription = (string)ReadFileDescription(versionInfo);
                if (!IsBlank(fileDescription))
                {
                    return fileDescription;
                }
            }
            // Reached when the file is absent or its description is null, empty or whitespace; for
            // a path ending in tool.exe this yields tool.exe.
            result = (string)GetFileName(new System.IO.FileInfo((string)path));
            return result;
        }

        internal static object ReadRegistryEntry(object name)
        {
            return FindFileEntry(name);
        }

        internal static object GetDisplayName(object path)
        {
            return GetFileDescription(path);
        }

        internal static object LookupString(int id)
        {
            return ResourceLoader.StringResources.GetString(id);
        }

        internal static object OpenSubKey2(object key, object name)
        {
            return ((Microsoft.Win32.RegistryKey)key).OpenSubKey((string)name);
        }

        internal static object GetRegistryValue(object key, object name)
        {
            // Returns null when the value does not exist, which FindFileEntry treats as no entry.
            return ((Microsoft.Win32.RegistryKey)key).GetValue((string)name);
        }

        internal static object WrapFileEntry(object command)
        {
            return BuildFileEntry(command);
        }

        internal static void DisposeObject(object value)
        {
            ((IDisposable)value).Dispose();
        }

        internal static object GetPathPart(object command)
        {
            return ExtractExecutablePath(command);
        }

        internal static object ResolveFullPath(object path)
        {
            return System.IO.Path.GetFullPath((string)path);
        }

        internal static object GetExceptionData(object exception)
        {
            return ((Exception)exception).Data;
        }

        internal static object MatchPattern(object input, object pattern)
        {
            return System.Text.RegularExpressions.Regex.Match((string)input, (string)pattern);
        }

        internal static object SubstringFrom(object value, int startIndex)
        {
            return ((string)value).Substring(startIndex);
        }

        /// <summary>
        /// A Match is both a Group and a Capture, so these two helpers accept the match objects
        /// built in ExtractExecutablePath.
        /// </summary>
        internal static bool IsGroupSuccess(object group)
        {
            return ((System.Text.RegularExpressions.Group)group).Success;
        }

        internal static int GetCaptureIndex(object capture)
        {
            return ((System.Text.RegularExpressions.Capture)capture).Index;
        }

        internal static object SubstringRange(object value, int startIndex, int length)
        {
            // Throws ArgumentOutOfRangeException when startIndex plus length exceeds the string's
            // length.
            return ((string)value).Substring(startIndex, length);
        }

        internal static object GetFileName(object fileInfo)
        {
            return ((System.IO.FileSystemInfo)fileInfo).Name;
        }

        internal static object GetVersionInfo(object path)
        {
            return System.Diagnostics.FileVersionInfo.GetVersionInfo((string)path);
        }

        internal static object ReadFileDescription(object versionInfo)
        {
            return ((FileVersionInfo)versionInfo).FileDescription;
        }

        internal static bool IsBlank(object value)
        {
            return string.IsNullOrWhiteSpace((string)value);
        }
    }
}
