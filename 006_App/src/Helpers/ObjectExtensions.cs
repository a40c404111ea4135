/*
 * Resolves a program from a registry class name. ReadFromRegistry opens a subkey of
 * HKEY_CLASSES_ROOT made from the name plus a looked-up suffix and reads its default value as a
 * command line. BuildEntry trims that command to a path and makes it absolute. GetApplicationInfo
 * then names the entry from the file's version description. Each object argument is cast to
 * string, so non-string input throws InvalidCastException.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Bootstrapper;
using IrkIxLBhc3UQ7GwI0J7;
using Microsoft.Win32;

namespace Helpers
{
	static class ObjectExtensions
	{
		/// <summary>
		/// Finds the program registered for the given registry class and reads its name.
		/// </summary>
		public static ApplicationInfoContext GetApplicationInfo(this object b)
		{
			ApplicationInfoContext info = ReadFromRegistry(b);
			if (info == null) {
				return null;
			}
			info.Name = GetDisplayName(info.Path);
			return info;
		}

		public static ApplicationInfoContext BuildEntry(this object b)
		{
			try {
				return new ApplicationInfoContext {
					Path = Path.GetFullPath(NormalizePath(b))
				};
			} catch (Exception x) {
				// Attaches the input to the exception's Data under a looked-up key, then rethrows
				// with the original stack trace.
				x.Data.Add(LookupString(23862), b);
				throw;
			}
		}
		
		private static string NormalizePath(this object b)
		{
			string s = (string)b;
			// Keeps text from one character before the first match of this pattern; the step is
			// skipped when nothing matches.
			Match start = Regex.Match(s, LookupString(23894));
			if (start.Success) {
				s = s.Substring(start.Index - 1);
			}

			Match end = Regex.Match(s, LookupString(23904));
			if (end.Success) {
				// Keeps text up to the match start plus three characters.
				s = s.Substring(0, end.Index + 3);
			}
			return s;
		}

		public static string GetDisplayName(this object path)
		{
			// Falls back to the bare file name when the file is missing or its description is
			// blank.
			if (File.Exists((string)path)) {
				FileVersionInfo fvi = FileVersionInfo.GetVersionInfo((string)path);
				if (!string.IsNullOrWhiteSpace(fvi.FileDescription)) {
					return fvi.FileDescription;
				} else {
					return new FileInfo((string)path).Name;
				}
			} else {
				return new FileInfo((string)path).Name;
			}
		}

		#region Methods

		private static ApplicationInfoContext ReadFromRegistry(object b)
		{
			string keyPath = (string)b + LookupString(23820);
			RegistryKey key = Registry.ClassesRoot.OpenSubKey(keyPath);
			try {
				if (key == null) {
					return null;
				}

				// The empty name reads the key's default value; if it is absent, null is returned
				// and no entry is built.
				object command = key.GetValue("");
				return command == null ? null : BuildEntry(command.ToString());
			} finally {
				// Disposes the key on every return path, including the early null returns.
				if (key != null) {
					key.Dispose();
				}
			}
		}

		private static string LookupString(int id)
		{
			return (string)RuntimeHelper.DA3Poickl5(id);
		}
		#endregion
	}
}
