/*
 * File-system helpers that delete a file or a whole directory while swallowing every exception,
 * and test whether an existing file can be opened for reading and writing.
 */
using System;
using System.IO;

namespace Calmedor.Common
{
    public static class IOTools
    {
        public static void SafeDelete(string path)
        {
            try
            {
                // Directories are removed recursively; any other path, even a missing one, goes to
                // File.Delete.
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
                else
                {
                    File.Delete(path);
                }
            }
            catch (Exception)
            {
            }
        }

        public static bool IsFileLocked(string path)
        {
            if (!File.Exists(path))
            {
                return false;
            }

            // Any open failure counts as locked, not only a sharing conflict; a successful open is
            // closed immediately.
            try
            {
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite))
                {
                    return false;
                }
            }
            catch
            {
                return true;
            }
        }
    }
}
