/*
 * Static file-system helpers: one deletes a directory tree or a file and swallows any exception,
 * the other reports whether an existing file cannot be opened for read-write access.
 */
using System;
using System.IO;

namespace Calmedor.Common
{
    public abstract class IOHelper
    {
        public static void SafeDelete(string path)
        {
            try
            {
                if (Directory.Exists(path))
                    Directory.Delete(path, true);
                else
                    File.Delete(path);
            }
            catch (Exception)
            {
                // Ignore.
            }
        }

        public static bool IsFileLocked(string path)
        {
            if (!File.Exists(path))
                return false;

            FileStream fs = null;

            try
            {
                // Any failure to open counts as locked, not only a sharing violation; a missing
                // file already returned false above.
                fs = new FileStream(path, FileMode.Open, FileAccess.ReadWrite);
                return false;
            }
            catch
            {
                return true;
            }
            finally
            {
                if (fs != null)
                    fs.Dispose();
            }
        }
    }
}
