/*
 * Finds the program registered in the registry classes root under a name plus ".exe", returning it
 * with a full path and a display name. LookupInstalledApp reads the key's default value,
 * ResolveAppPath trims it through ExtractPath and expands it with Path.GetFullPath, and
 * FindInstalledApp then sets Name via GetDisplayName.
 */
using System;
using System.Text.RegularExpressions;

namespace App.FileAssociations
{
    static class FileAssociationHelper
    {
        public static InstalledApp FindInstalledApp(this Object e)
        {
            InstalledApp n = LookupInstalledApp(e);
            if (n == null)
                return null;
            n.Name = n.Path.GetDisplayName();
            return n;
        }

        private static InstalledApp LookupInstalledApp(Object e)
        {
            Microsoft.Win32.RegistryKey d = null;
            try
            {
                d = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey((string)e + ".exe");
                // A missing key or an absent default value gives null, which FindInstalledApp
                // passes on unchanged.
                return d == null || d.GetValue("") == null ? null : d.GetValue("").ToString().ResolveAppPath();
            }
            finally
            {
                if (d != null)
                    d.Dispose();
            }
        }

        public static InstalledApp ResolveAppPath( this Object e)
        {
            
            try
            {
                InstalledApp x = new InstalledApp();
                x.Path = System.IO.Path.GetFullPath(e.ExtractPath());
                return x;
            }
            catch (Exception ex)
            {
                // The input is attached under the exception's Data before the plain rethrow, which
                // keeps the original stack trace.
                ex.Data.Add("charToConvert", e);
                throw;   
            }
        }

        static string ExtractPath( this Object e)
        {
            var firstMatch = Regex.Match((string)e, "((\\\\?\\\\)|(\\w+:\\\\))");
            if ( firstMatch.Success){
                    // The cut starts one character before the match, so in "open C:\a.exe" the
                    // match at index 5 leaves " C:\a.exe" with its leading space.
                    e = ((String)e).Substring(Math.Max(0, firstMatch.Index - 1));
            }
            // An extension of one to seven word characters at the end is kept whole.
            var lastMatch = Regex.Match((string)e, "\\.\\w{1,7}$");
            if(lastMatch.Success){
                e = ((String)e).Substring(0, lastMatch.Index + lastMatch.Length);
            }
                return (String)e;
        }

        public static String GetDisplayName( this Object e)
        {
            // A path that is not an existing file is named by its file name; an existing file uses
            // its version description unless that is blank.
            if (!System.IO.File.Exists((string)e))
                return new System.IO.FileInfo((string)e).Name;

            var description = System.Diagnostics.FileVersionInfo.GetVersionInfo((string)e).FileDescription;
            return !string.IsNullOrWhiteSpace(description)
                ? description
                : new System.IO.FileInfo((string)e).Name;
        }
    }
}
