/*
 * Creates and reads Windows .lnk shortcut files through the WScript.Shell COM object. That object
 * is obtained by ProgID and cast to the IWshRuntimeLibrary interfaces.
 */
using System;
using IWshRuntimeLibrary;

namespace Calmedor.Common.Core
{
    static class ShortcutHelper
    {
        /// <summary>
        /// Creates a shortcut
        /// </summary>
        /// <param name="shortcutFile">shortcut file (.lnk)</param>
        /// <param name="target">filename that shortcut points to</param>
        /// <param name="args">optional cmd-line args</param>
        public static void CreateShortcut(string shortcutFile, string target, string args = null)
        {
            var exeLocation = Type.GetTypeFromProgID("WScript.Shell");
            var shell = (WshShell)Activator.CreateInstance(exeLocation);
            // WshShell.CreateShortcut only loads or prepares the shortcut object in memory.
            // Nothing is written to disk until Save is called.
            var link = (IWshShortcut)shell.CreateShortcut(shortcutFile);
            link.TargetPath = target;
            link.Arguments = args;
            link.Save();
        }

        public static string ReadShortcutTarget(string shortcutFile)
        {
            try
            {
                var exeLocation = Type.GetTypeFromProgID("WScript.Shell");
                var shell = (WshShell)Activator.CreateInstance(exeLocation);
                var link = (IWshShortcut)shell.CreateShortcut(shortcutFile);
                return link.TargetPath;
            }
            catch (Exception)
            {
                // Any failure, whether in creating the COM object or loading the path, yields null
                // instead of an exception. CreateShortcut has no such guard.
                return null;
            }
        }
    }
}
