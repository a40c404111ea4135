/*
 * Extracts a packed format made of a gzip-compressed stream of records. Each record is a 32-bit
 * path length in characters, that many two-byte characters, a 32-bit byte count and then the file
 * bytes. Unpack opens the package and calls UnpackNextFile until it reports a clean end.
 * UnpackNextFile reads the fixed-size fields through ReadFully and checks each target with
 * IsInsideDirectory before writing. Any exception, whether from truncation, a bad length or an
 * escaping path, makes Unpack return false, and files already written stay on disk.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Calmedor.Common
{
    public abstract class Unpacker
    {
        public static bool Unpack(string packageZipPath, string destinationDirectory)
        {
            try
            {
                // FileShare.None keeps other handles off the package while it is being read.
                using (var fs = new FileStream(packageZipPath, FileMode.Open, FileAccess.Read, FileShare.None))
                using (var gz = new GZipStream(fs, CompressionMode.Decompress, true))
                {
                    // The body is empty because each call writes one file. A call returns false
                    // only when fewer than four bytes remain where the next record would start.
                    while (UnpackNextFile(destinationDirectory, gz))
                    {
                    }
                }
                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        private static bool UnpackNextFile(string destinationDirectory, Stream reader)
        {
            int pathLength;
            byte[] buffer = new byte[sizeof(int)];

            // Path length in characters
            if (ReadFully(reader, buffer) < sizeof(int))
            {
                // A stream ending here, including one with no records, counts as the normal end,
                // and so does a partial length of one to three bytes.
                return false;
            }
            // Integers are read in the machine's byte order via BitConverter. A zero or negative
            // count skips the loop and gives an empty path.
            pathLength = BitConverter.ToInt32(buffer, 0);

            // sizeof(char) is 2, so each path character is one UTF-16 code unit.
            buffer = new byte[sizeof(char)];
            StringBuilder sbPath = new StringBuilder();

            for (int i = 0; i < pathLength; i++)
            {
                if (ReadFully(reader, buffer) < sizeof(char))
                {
                    throw new InvalidDataException("Package ends inside a path.");
                }

                char ch = BitConverter.ToChar(buffer, 0);
                _ = sbPath.Append(ch);
            }

            string subPath = sbPath.ToString();

            // File length
            buffer = new byte[sizeof(int)];
            if (ReadFully(reader, buffer) < sizeof(int))
            {
                throw new InvalidDataException("Package ends inside a file length.");
            }

            int fileLength = BitConverter.ToInt32(buffer, 0);

            // A negative length throws here, so Unpack returns false.
            buffer = new byte[fileLength];
            int offset = 0;
            // GZipStream may return fewer bytes than requested, so reading loops until the record
            // is full; a stream that ends first is a truncated package.
            while (offset < buffer.Length)
            {
                int read = reader.Read(buffer, offset, buffer.Length - offset);
                if (read <= 0)
                {
                    throw new InvalidDataException("Package ends inside a file.");
                }
                offset += read;
            }

            // GetFullPath resolves ".." segments, and Path.Combine lets a rooted subPath replace
            // the directory. Either way an escaping entry yields a path that IsInsideDirectory
            // rejects.
            string destFile = Path.GetFullPath(Path.Combine(destinationDirectory, subPath));
            if (!IsInsideDirectory(destinationDirectory, destFile))
            {
                throw new InvalidDataException("Package entry path points outside the destination directory.");
            }
            string fileDir = Path.GetDirectoryName(destFile);
            if (!Directory.Exists(fileDir))
            {
                _ = Directory.CreateDirectory(fileDir);
            }

            using (FileStream fs = new FileStream(destFile, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                fs.Write(buffer, 0, fileLength);
            }

            return true;
        }

        /// <summary>
        /// GZipStream may return fewer bytes than requested, so this reads until the buffer is full
        /// or the stream ends, and returns the count read.
        /// </summary>
        private static int ReadFully(Stream reader, byte[] buffer)
        {
            int offset = 0;
            int read;
            while (offset < buffer.Length && (read = reader.Read(buffer, offset, buffer.Length - offset)) > 0)
            {
                offset += read;
            }
            return offset;
        }

        private static bool IsInsideDirectory(string directory, string fullPath)
        {
            // An empty directory is treated as the current directory.
            string baseDir = Path.GetFullPath(directory.Length == 0 ? "." : directory);
            // The trailing separator stops a sibling such as "C:\out2\a" from matching the base
            // "C:\out".
            if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            {
                baseDir += Path.DirectorySeparatorChar;
            }
            // The prefix comparison ignores case.
            return fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
        }
    }
}
