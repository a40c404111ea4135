/*
 * Starts an external service process with its standard input, output and error redirected, waits
 * until it prints a ready line, and then sends it one tab-separated command per input line. The
 * method waits for the matching answer block on standard output. A single ManualResetEventSlim is
 * shared by startup and by every query: OnOutputDataReceived sets it when the ready line or an
 * answer's final line arrives. Connect must reach FullyReady before any account or nic method will
 * work, and query takes a lock so that calls through it run one at a time. Cancelling the token
 * source ends pending waits; this happens on process exit, on a disconnect event, or when
 * Disconnect runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Threading;
using Calmedor.Common;
using Calmedor.Common.Logging;
using VpnRpc;

namespace VpnProcessControl
{
    class VpnController : IDisposable
    {
        readonly string serviceExe;
        readonly string arguments;

        readonly object write_mutex = new object();
        readonly ILogger logger = LoggerFactory.Get ( nameof ( VpnController ) );
        /// <summary>
        /// Signalled once at startup by the ready line, and after that once per query by the
        /// answer's final line; each waiter resets it first.
        /// </summary>
        readonly ManualResetEventSlim wait4Ready = new ManualResetEventSlim ();
        Process p;
        /// <summary>
        /// Moves from NotReady to PartiallyReady in Connect, to FullyReady on the ready line, and
        /// to Disconnected on a disconnect event; only the Exited handler sets it back to NotReady.
        /// </summary>
        ProcessState processState;
        CancellationTokenSource stopReadingTokenSource = new CancellationTokenSource ();
        /// <summary>
        /// The command name of the query in flight, used to recognise its "begin:" line in the
        /// output.
        /// </summary>
        string currentQuery;
        /// <summary>
        /// Collects the answer lines after the current query's begin line; stays null until the
        /// first begin line arrives.
        /// </summary>
        StringBuilder dump;
        /// <summary>
        /// Written by the output reader just before it signals wait4Ready, then read by query.
        /// </summary>
        Result result;
        bool logOutput;

        public event EventHandler Exited;

        public VpnController( string p_serviceExe , string p_arguments )
        {
            serviceExe = p_serviceExe ?? throw new ArgumentNullException ( nameof ( p_serviceExe ) );
            arguments = p_arguments ?? throw new ArgumentNullException ( nameof ( p_arguments ) );
        }

        public bool IsConnected
        {
            get { return processState == ProcessState.FullyReady; }
        }

        public bool IsDisconnected
        {
            get { return processState == ProcessState.Disconnected; }
        }

        /// <summary>
        /// Blocks until the process prints "daemon " + arguments + " ready" or the wait is
        /// cancelled. For example, with arguments "x" and an empty command, the process runs with
        /// "x --rpc-file /dev/stdin" and must print "daemon x ready".
        /// </summary>
        public void Connect ( string command )
        {
            if ( processState != ProcessState.NotReady )
            {
                throw new InvalidOperationException ( "Cannot run due to wrong state" );
            }

            // A cancelled source would end the readiness wait at once, so a fresh one is made for
            // the new session.
            if ( stopReadingTokenSource.IsCancellationRequested )
            {
                stopReadingTokenSource = new CancellationTokenSource ();
            }
            // Clears a signal left from an earlier session or query so it cannot release the wait
            // below early.
            wait4Ready.Reset ();

            logger.Debug ( "starting process" );
            // Set before the process starts because the ready-line check in OnOutputDataReceived
            // only fires in PartiallyReady.
            processState = ProcessState.PartiallyReady;

            var process = new Process ();
            process.StartInfo = new ProcessStartInfo ( serviceExe

                , string.IsNullOrEmpty ( command )
                    ? arguments + " --rpc-file /dev/stdin"
                    : arguments + " --rpc-file /dev/stdin " + command )
            {
                UseShellExecute = false

                , CreateNoWindow = true
                , RedirectStandardError = true
                , RedirectStandardOutput = true
                , RedirectStandardInput = true
                , StandardOutputEncoding = Encoding.UTF8
                , StandardErrorEncoding = Encoding.UTF8
            };
            // Without this the Exited handler below would never run.
            process.EnableRaisingEvents = true;

            // This handler does nothing if the state is already NotReady. Otherwise it detaches
            // the readers, cancels pending waits until the next Connect, and raises Exited.
            process.Exited += ( sender , args ) =>
            {
                if ( processState == ProcessState.NotReady )
                {
                    return;
                }

                process.OutputDataReceived -= OnOutputDataReceived;
                process.ErrorDataReceived -= OnErrorDataReceived;
                process.Dispose ();
                stopReadingTokenSource.Cancel ();
                processState = ProcessState.NotReady;
                Exited?.Invoke ( this , EventArgs.Empty );
            };

            process.OutputDataReceived += OnOutputDataReceived;
            process.ErrorDataReceived += OnErrorDataReceived;

            // Stored before Start so that Disconnect and query can reach the process as soon as
            // output arrives.
            p = process;
            process.Start ();
            process.BeginOutputReadLine ();
            process.BeginErrorReadLine ();

            try
            {
                // A cancellation here is swallowed, and the state check below decides the outcome.
                wait4Ready.Wait ( stopReadingTokenSource.Token );
            }
            catch ( OperationCanceledException )
            {
            }

            // Reached with NotReady when the process exited during startup, and with Disconnected
            // when a disconnect event arrived first.
            if ( processState != ProcessState.FullyReady )
            {
                throw new Exception ( "process is not ready" );
            }

            logger.Debug ( "process is ready" );
        }

        public void PasswordSet ( string password )
        {
            query ( "daemonSetPassword" , password ?? "" );
        }

        /// <summary>
        /// Cancels first, so a query blocked on the wait returns null. Only a fully ready process
        /// gets a "quit" line; any other state, Disconnected included, gets Kill. After that it
        /// waits up to 2000 ms for the exit.
        /// </summary>
        public void Disconnect ()
        {
            if ( processState == ProcessState.NotReady )
            {
                throw new InvalidOperationException ( "Cannot stop due to wrong state" );
            }

            stopReadingTokenSource.Cancel ();

            if ( processState == ProcessState.FullyReady )
            {
                logger.Debug ( "gracefully stopping process" );
                p.StandardInput.WriteLine ( "quit" );
            }
            else
            {
                logger.Debug ( "killing process" );
                Try.Catch ( () => { p.Kill (); } );
            }

            try
            {
                p.WaitForExit ( 2000 );
            }
            catch ( Exception )
            {
                // If waiting for the exit throws, a Kill is tried inside Try.Catch.
                Try.Catch ( () => { p.Kill (); } );
            }

            logger.Debug ( "process stopped" );
        }

        public void AccountCreate ( string accountName , string server , string userName , string nicName )
        {
            // For example, ("a", "h", "u", "n") sends "accountCreate\ta -host h -user u -kit n".
            query ( "accountCreate" , accountName + " -host " + server + " -user " + userName + " -kit " + nicName );
        }

        public void AccountSet ( string accountName , string server )
        {
            query ( "accountSet" , accountName + " -host " + server + " -deeplink 1" );
        }

        public void ApplyOption ( string nicName )
        {
            query ( "daemonSetDriver" , nicName ?? "" );
        }

        public void AccountNicBind ( string nicName , string portName )
        {
            query ( "daemonSetExtdriver" , nicName + " -portname " + portName + " 1 metric 254" );
        }

        public void AccountPasswordSet ( string accountName , string password )
        {
            // The password is wrapped in double quotes. Neither name nor password is escaped;
            // query only strips line breaks.
            query ( "accountAddLoginPassword" , accountName + "  \"" + password + "\"" );
        }

        public void AccountUsernameSet ( string accountName , string username )
        {
            query ( "accountAddLoginUsername" ,
                $"{accountName}  {username}" );
        }

        // performs the connection
        public void AccountConnect ( string accountName )
        {
            query ( "tunnelUp" , accountName );
        }

        // kill the connection
        public void AccountDisconnect ( string accountName )
        {
            query ( "tunnelDown" , accountName );
        }

        /// <summary>
        /// The flags are written as y or n in the order half, noTrack, disableUdp. For example,
        /// ("a", 5, 10, true, true, false) sends "a -tcpreset 5 -interval 10 y n y".
        /// </summary>
        public void AccountDetailSet ( string accountName , uint maxTCP , uint interval , bool half,bool disableUdp,bool noTrack  )
        {
            query ( "accountAddSettings" , string.Format ( "{0} -tcpreset {1} -interval {2} {3} {4} {5}", accountName , maxTCP , interval , Bool2YN ( half ),Bool2YN(noTrack),Bool2YN(disableUdp) ) );
        }
        private static string Bool2YN ( bool b )
        {
            return ( b ? "y" : "n" );
        }
        public Dictionary < string , string > AccountGet ( string accountName )
        {
            // The getters pass false for logOutput so the answer lines are not debug-logged, and
            // they get an empty dictionary when the query returns null.
            return parseSettings ( query ( "accountGet" , accountName , false ) );
        }

        public Dictionary < string , string > NicGetSetting ( string nicName )
        {
            return parseSettings ( query ( "nicGetSetting" , nicName , false ) );
        }

        public Dictionary < string , string > AccountStatusGet ( string accountName )
        {
            return parseSettings ( query ( "accountStatusGet" , accountName , false ) );
        }

        // enable the network adapter (driver)
        public void NicEnable ( string nicName )
        {
            query ( "nicEnable" , nicName );
        }

        public Result NicCreate ( string nicName )
        {
            // Returns null when the wait was cancelled, and otherwise the Result, whose ready flag
            // may be false.
            return query ( "nicCreate" , nicName );
        }

        public void AccountRetrySet ( string accountName , int retry , int interval )
        {
            query ( "accountAddRetry" , string.Format ( "{0} {1} {2}" , accountName , retry , interval ) );
        }

        public void AccountStatusHide ( string accountName )
        {
            query ( "accountStatusHide" , accountName );
        }

        /// <summary>
        /// Releases only the token source and the event. The process is stopped by Disconnect and
        /// disposed by the Exited handler.
        /// </summary>
        public void Dispose ()
        {
            stopReadingTokenSource.Dispose ();
            wait4Ready.Dispose ();
        }

        /// <summary>
        /// Gives an empty dictionary unless the result is ready. Otherwise it splits the dump on
        /// Environment.NewLine, the same separator AppendLine uses, and keeps only lines with
        /// exactly one '|'. "Name | a" becomes key "Name" and value "a". The final "ready=1" line
        /// and lines with zero or several bars are skipped, and a repeated key keeps its last
        /// value.
        /// </summary>
        static private Dictionary < string , string > parseSettings ( Result result )
        {
            var retval = new Dictionary < string , string > ();

            if ( result != null && result.ready )
            {
                var list = result.dump.Split ( new string [] { Environment.NewLine } , StringSplitOptions.RemoveEmptyEntries );
                foreach ( var line in list )
                {
                    var token = line.Split ( '|' );
                    if ( token.Length == 2 )
                    {
                        retval [ token [ 0 ].Trim () ] = token [ 1 ].Trim ();
                    }
                }
            }

            return retval;
        }

        void OnErrorDataReceived ( object sender , DataReceivedEventArgs d )
        {
            if ( string.IsNullOrEmpty ( d.Data ) )
            {
                return;
            }

            // Every non-empty standard error line is reported as an error.
            logger.ErrorWithSentry ( "read: " + d.Data );
        }

        /// <summary>
        /// Handles each output line in a fixed order: readiness, begin of an answer, disconnect
        /// event, then answer collection and completion. Moving a check would change which lines
        /// count as answer content.
        /// </summary>
        void OnOutputDataReceived ( object sender , DataReceivedEventArgs d )
        {
            if ( string.IsNullOrEmpty ( d.Data ) )
            {
                return;
            }

            if ( logOutput )
            {
                logger.Debug ( "read: " + d.Data );
            }

            // No return follows, so the ready line still passes through the checks below.
            if ( processState == ProcessState.PartiallyReady && d.Data == "daemon " + arguments + " ready" )
            {
                processState = ProcessState.FullyReady;
                wait4Ready.Set ();
            }

            // start of the answer to the current query
            if ( d.Data.StartsWith ( "begin:" + currentQuery + ":" ) )
            {
                // A new buffer per answer keeps it free of earlier output, and the begin line
                // itself is not stored.
                dump = new StringBuilder ();
                return;
            }

            // Matched anywhere in the line, even inside an answer. Cancelling makes the pending
            // query return null, and because of the return this line is never stored in the dump.
            if ( d.Data.Contains ( "event:disconnect" ) )
            {
                logger.Debug ( "event:disconnect" );
                processState = ProcessState.Disconnected;
                stopReadingTokenSource.Cancel ();
                return;
            }

            // Lines arriving before any begin line of a query are ignored.
            if ( dump == null )
            {
                return;
            }

            dump.AppendLine ( d.Data );

            // Only "ready=1" or a line starting with "code=" ends an answer, and either one has
            // already been added to the dump.
            if ( !d.Data.StartsWith ( "code=" ) && d.Data != "ready=1" )
            {
                return;
            }

            bool ready = d.Data == "ready=1";
            int help = 0;
            if ( !ready )
            {
                string []
                    tokens = d.Data.Split ( new string [] { "\t" } , StringSplitOptions.None );
                // help is set only when the code line has exactly two tab-separated fields and the
                // second ends with "help=". It then parses what is left after removing "help=". In
                // every other case help stays 0.
                if ( tokens.Length == 2 && tokens [ 1 ].EndsWith ( "help=" ) )
                {
                    if ( !Int32.TryParse ( tokens [ 1 ].Replace ( "help=" , "" ), NumberStyles.Integer , CultureInfo.InvariantCulture , out help ) )
                    {
                        logger.ErrorWithSentry ( "Cannot parse DATA" , null , new Dictionary<string , string> ()
                        {
                            { "TAG_INPUT" , d.Data }
                        } );
                    }
                }
            }

            // The result is stored before the event is set, so the woken query reads this answer.
            result = new Result ( ready , dump.ToString () , help );
            wait4Ready.Set ();
        }

        void ensureReady ()
        {
            if ( processState != ProcessState.FullyReady )
            {
                throw new InvalidOperationException ( "Cannot wait for ready if it's not fully ready" );
            }
        }

        /// <summary>
        /// Holds write_mutex for the whole round trip, so a second caller cannot overwrite
        /// currentQuery or result while an answer is pending. Throws if the process is not
        /// FullyReady.
        /// </summary>
        Result query ( string query , string parameters , bool logOutput = true )
        {
            lock ( write_mutex )
            {
                ensureReady ();

                currentQuery = query;
                // The flag decides whether output lines are debug-logged, and it stays in effect
                // until the next query changes it.
                this.logOutput = logOutput;
                // Clears the previous answer and signal so a stale Result is never returned for
                // this command.
                result = null;
                wait4Ready.Reset ();

                // Line breaks are stripped so that one query is always one input line and a
                // value can never start a second command.
                p.StandardInput.WriteLine ( query + "\t" + parameters?.Replace ( "\r" , "" ).Replace ( "\n" , "" ) );
                try
                {
                    // This returns null instead of a Result if the process exits, a disconnect
                    // event arrives, or Disconnect runs. The token source is recreated only by
                    // Connect, so after one cancellation every later wait is cancelled immediately
                    // until the next Connect.
                    wait4Ready.Wait ( stopReadingTokenSource.Token );
                }
                catch ( OperationCanceledException )
                {
                    return null;
                }

                // The Result carries the collected dump, whether it ended with "ready=1", and the
                // parsed help value.
                return result;
            }
        }

        enum ProcessState
        {
            NotReady,
            PartiallyReady,
            FullyReady,
            Disconnected
        }
    }
}
