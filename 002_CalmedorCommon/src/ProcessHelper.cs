/*
 * Runs an external program without a window and collects its standard output and standard error as
 * UTF-8 text. Start fills a ProcessStartOutput with the joined text and the exit code, and it logs
 * both when the code is not zero. Any exception during start or reading is stored in the result
 * instead of being thrown. The one exception it throws is for a null file name.
 */
using System;
using System.Diagnostics;
using System.Text;
using Calmedor.Common.Logging;
using SharpRaven.Data;

namespace Calmedor.Common
{
    public abstract class ProcessHelper
    {
        public static ProcessStartOutput Start(string filename, string args, ILogger logger = null)
        {
            var output = new ProcessStartOutput();

            // Thrown before the try block, so unlike every other failure this one reaches the
            // caller as an exception.
            if (filename == null) throw new ArgumentNullException(@"filename");

            try
            {
                var startInfo = new ProcessStartInfo(filename, args);
                
                // Shell execution must be off for stream redirection to work, and filename is then
                // run directly as an executable.
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;
                startInfo.RedirectStandardError = true;
                startInfo.RedirectStandardOutput = true;
                startInfo.StandardErrorEncoding = System.Text.Encoding.UTF8;
                startInfo.StandardOutputEncoding = System.Text.Encoding.UTF8;
                
                using (var process = new Process()) {
                    
                    process.StartInfo = startInfo;
                    process.EnableRaisingEvents = true;
                    
                    if (logger != null) {
                        // TrimEnd drops the trailing space when args is empty or null, so
                        // "Executing tool " is logged as "Executing tool".
                        logger.Debug((@"Executing " + filename + @" " + args).TrimEnd());
                    }
                    
                    process.Start();
                    // Stderr is read in the background while the output stream is read to its end.
                    // Both are read before WaitForExit, so the call does not hang on a full pipe.
                    var errorTask = process.StandardError.ReadToEndAsync();
                    // Output and error text are joined by a newline and trimmed, so stdout
                    // "ok\r\n" with empty stderr gives "ok", and both streams appear in one string
                    // in that order.
                    output.Output = (process.StandardOutput.ReadToEnd() + Environment.NewLine + errorTask.Result).Trim();
                    
                    process.WaitForExit();
                    
                    output.ExitCode = process.ExitCode;
                    
                    if (output.ExitCode != 0 && logger != null) {
                        logger.Debug(string.Format(@"Exit code: {0}", output.ExitCode) + Environment.NewLine + output.Output);
                    }
                }
            }
            catch (Exception ex) {
                output.Exception = ex;
            }

            return output;
        }
    }

    /// <summary>
    /// Result holder whose setters are internal, so only code in this assembly fills it; Output
    /// starts as an empty string rather than null.
    /// </summary>
    public class ProcessStartOutput
    {
        string output;
        int exitCode;
        Exception exception;
        
        public ProcessStartOutput() {
            Output = string.Empty;
        }
        
        public string Output {
            get { return output; }
            internal set {
                output = value;
            }
        }

        public int ExitCode {
            get { return exitCode; }
            internal set {
                exitCode = value;
            }
        }

        public Exception Exception {
            get { return exception; }
            internal set { 
                exception = value;
            }
        }
    }
}
