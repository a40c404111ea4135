/*
 * Copies a directory tree into a target directory in two phases. The first phase walks each source
 * file, runs the optional verifier and waits out locks on the target file, collecting source and
 * target pairs; any failure there throws before a file is touched. The second phase moves each
 * existing target aside to a .tmp-bak backup and copies over it, stopping at the first error.
 * After an error the backups are moved back and a Rollback failure is thrown; otherwise the
 * backups are deleted. OnChecking, OnCopying and OnRollback are raised synchronously as each phase
 * starts.
 */
namespace Calmedor.Common
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Threading;
    using Logging;

    public class FilesCopier
    {
        private readonly ILogger logger;

        #region Public events

        public event EventHandler OnChecking;

        public event EventHandler OnCopying;

        public event EventHandler OnRollback;

        #endregion

        public FilesCopier()
        {
            this.logger = LoggerFactory.Get(nameof(FilesCopier));
        }

        /// <summary>
        /// A null verifier skips the check; otherwise it gets each source path, and a false result
        /// throws a Verify failure.
        /// </summary>
        public void Copy(string sourceDirectory, string targetDirectory, Func<string, bool> verifier)
        {
            this.logger.Debug(@"Cheking files and collecting list of operations");
            this.OnChecking?.Invoke(this, EventArgs.Empty);

            var operations = new List<Tuple<string, string>>();
            foreach (string item in Directory.GetFiles(sourceDirectory, @"*.*", SearchOption.AllDirectories))
            {
                // Strips the source prefix and leading separators, so "C:\src\a\b.dll" under
                // "C:\src" becomes "a\b.dll".
                string relativePath = Path.GetFullPath(item).ReplaceFirst(sourceDirectory, null).Trim(@"\/".ToCharArray());
                string targetPath = Path.Combine(targetDirectory, relativePath);
                Func<string, bool> verify = verifier;
                if (verify != null && !verify.Invoke(item))
                {
                    throw new FilesCopierException(@"Failed integrity check", FilesCopierFailure.Verify);
                }
                bool needTestAccess = false;
                // Up to three checks with a one-second sleep after each locked result: a target
                // still locked on the third check throws a Lock failure after about three seconds.
                for (int i = 0; i < 3; i++)
                {
                    if (IOHelper.IsFileLocked(targetPath))
                    {
                        Thread.Sleep(1000);
                        needTestAccess = true;
                    }
                    else
                    {
                        needTestAccess = false;
                        break;
                    }
                }

                if (needTestAccess)
                {
                    throw new FilesCopierException("File is locked " + targetPath, FilesCopierFailure.Lock);
                }
                operations.Add(new Tuple<string, string>(item, targetPath));
            }
            this.logger.Debug(@"Cheking files and collecting list of operations completed");
            this.OnCopying?.Invoke(this, EventArgs.Empty);
            var list = new List<string>(operations.Count);
            bool hasErrors = false;
            for (int i = 0; i < operations.Count; i++)
            {
                var tuple = operations[i];
                string item1 = tuple.Item1;
                string item2 = tuple.Item2;
                this.logger.Debug(string.Format(@"Copying file from {0} to {1}. Progress {2} of {3}", item1, item2, i + 1, operations.Count));
                // Only existing targets get a backup, so a file that is new to the target and was
                // copied before a failure stays there after rollback.
                if (File.Exists(item2))
                {
                    try
                    {
                        string text = item2 + @".tmp-bak";
                        // A leftover backup is removed first because File.Move fails when the
                        // destination exists.
                        IOHelper.SafeDelete(text);
                        File.Move(item2, text);

                        // Recorded only after the move succeeds, so rollback never looks for a
                        // backup that was not made.
                        list.Add(text);
                    }
                    catch (Exception backupException)
                    {
                        hasErrors = true;
                        this.logger.Error(@"Can't backup file " + item2, backupException);
                        break;
                    }
                }
                try
                {
                    string directoryName = Path.GetDirectoryName(item2);
                    if (!Directory.Exists(directoryName))
                    {
                        Directory.CreateDirectory(directoryName);
                    }

                    File.Copy(item1, item2, overwrite: true);
                }
                catch (Exception copyException)
                {
                    hasErrors = true;
                    this.logger.Error(@"Can't copy file " + item1, copyException);
                    // The failed file's backup is already listed, so rollback restores it as well.
                    break;
                }
            }
            if (hasErrors)
            {
                this.logger.Debug(@"Rollback started");
                this.OnRollback?.Invoke(this, EventArgs.Empty);
                foreach (string item3 in list)
                {
                    try
                    {
                        // "x.dll.tmp-bak" goes back to "x.dll", replacing the copy made before the
                        // failure.
                        string original = item3.Substring(0, item3.Length - @".tmp-bak".Length);
                        // The copied file, whole or partial, is removed so the backup can move
                        // back into its place.
                        IOHelper.SafeDelete(original);
                        File.Move(item3, original);
                    }
                    catch (Exception restoreException)
                    {
                        // Restore errors are only logged, and the remaining backups are still
                        // tried.
                        this.logger.Error(@"Can't restore backup " + item3, restoreException);
                    }
                }
                // The restored backups are gone; one whose restore move failed is the only copy of
                // the original, so it stays on disk.
                list.Clear();
            }
            // Backups are deleted on success.
            foreach (string item4 in list)
            {
                IOHelper.SafeDelete(item4);
            }
            if (hasErrors)
            {
                // Thrown only after rollback and cleanup have finished.
                throw new FilesCopierException(@"One or more errors occured", FilesCopierFailure.Rollback);
            }
        }
    }
}
