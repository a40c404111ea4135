/*
 * Runs an external tool once for each selected network protocol component, building each argument
 * string from an adapter-scope value, the caller's command and the component name. Run resolves
 * the scope first, so an unknown scope throws before any process starts, and then walks the
 * components yielded by GetProtocolComponents. Each run's captured exception and exit code decide
 * the outcome. A failure is logged as a warning instead of thrown, so the remaining components
 * still run. The static helpers wrap resource string lookup, concatenation, process start and
 * access to the result fields.
 */
using System;
using System.Collections.Generic;
using Calmedor.Common;

namespace NicBinding
{
    internal class NicBindingTool
    {
        private readonly object logger;
        private readonly object toolPath;

        public void Run(string command, dAvfkoaTUYLo8NYevB.AdapterScope scope, kRP6HfLsRMP8IAXvDI.NicProtocol protocols)
        {
            // Resolved once, before the loop, so every process in this call gets the same scope
            // argument.
            var scopeArgument = (string)ResolveProtocolName(scope);
            foreach (var protocol in GetProtocolComponents(protocols))
            {
                // Layout is scope, separator, command, separator, component. For example, with two
                // protocol flags set, two processes run, and only the last slot differs.
                string[] parts = new string[5];
                parts[0] = scopeArgument;
                parts[1] = (string)LookupString(9782);
                parts[2] = command;
                parts[3] = (string)LookupString(9782);
                parts[4] = protocol;
                string arguments = (string)ConcatStrings(parts);
                Calmedor.Common.ProcessStartOutput output = (Calmedor.Common.ProcessStartOutput)StartProcess(toolPath, arguments, null);

                // A run counts as successful only when no exception was captured and the exit code
                // is 0, 10, 11 or 13. Any other case falls through to the warning below.
                if (GetException(output) == null)
                {
                    int code = GetExitCode(output);
                    if (code == 0 || code == 10 || code == 11 || code == 13)
                    {
                        continue;
                    }
                }

                // The exit code is read and logged even when an exception was captured.
                int exitCode = output.ExitCode;
                string exitText = exitCode.ToString();
                object exceptionText;
                // The exception and output sections stay null when absent, and string.Concat
                // treats null as empty, so the warning simply omits those sections.
                if (GetException(output) == null)
                {
                    exceptionText = null;
                }
                else
                {
                    object prefix = LookupString(9846);
                    object exception = GetException(output);
                    string exceptionMessage;
                    if (exception == null)
                    {
                        exceptionMessage = null;
                    }
                    else
                    {
                        exceptionMessage = exception.ToString();
                    }

                    exceptionText = ConcatPair(prefix, exceptionMessage);
                }

                object outputText;
                if (IsNullOrEmpty(GetOutput(output)))
                {
                    outputText = null;
                }
                else
                {
                    outputText = ConcatPair(LookupString(9876), GetOutput(output));
                }

                // This is logged once per failing component, and nothing is thrown, so the loop
                // goes on with the next component.
                LogWarning(logger, ConcatFour(LookupString(9788), exitText, exceptionText, outputText));
            }
        }

        /// <summary>
        /// Only the All and Vpn scopes map to an argument. Any other value, including an undefined
        /// cast integer, throws ArgumentOutOfRangeException.
        /// </summary>
        private static string ResolveScopeArgument(dAvfkoaTUYLo8NYevB.AdapterScope scope)
        {
            if (scope == dAvfkoaTUYLo8NYevB.AdapterScope.All)
            {
                return (string)LookupString(9900);
            }

            if (scope == dAvfkoaTUYLo8NYevB.AdapterScope.Vpn)
            {
                return (string)LookupString(9908);
            }

            throw new System.ArgumentOutOfRangeException((string)LookupString(9916), scope, null);
        }

        /// <summary>
        /// Lazily yields one component name per matching flag, always in the fixed order of these
        /// checks, however the flags were combined.
        /// </summary>
        private static IEnumerable<string> GetProtocolComponents(kRP6HfLsRMP8IAXvDI.NicProtocol protocols)
        {
            if (protocols.HasFlag(kRP6HfLsRMP8IAXvDI.NicProtocol.Tcpip))
            {
                yield return (string)LookupString(28952);
            }

            if (protocols.HasFlag(kRP6HfLsRMP8IAXvDI.NicProtocol.Tcpip6))
            {
                yield return (string)LookupString(28974);
            }

            if (protocols.HasFlag(kRP6HfLsRMP8IAXvDI.NicProtocol.Client))
            {
                yield return (string)LookupString(29000);
            }

            if (protocols.HasFlag(kRP6HfLsRMP8IAXvDI.NicProtocol.Server))
            {
                yield return (string)LookupString(29022);
            }

            if (protocols.HasFlag(kRP6HfLsRMP8IAXvDI.NicProtocol.Lltdio))
            {
                yield return (string)LookupString(29044);
            }

            if (protocols.HasFlag(kRP6HfLsRMP8IAXvDI.NicProtocol.Rspndr))
            {
                yield return (string)LookupString(29062);
            }

            yield break;
        }

        internal static object LookupString(int id)
        {
            return Resources.StringResources.GetString(id);
        }

        /// <summary>
        /// Despite its name, this forwards to ResolveScopeArgument, so it returns the scope
        /// argument and throws the same exception.
        /// </summary>
        internal static object ResolveProtocolName(dAvfkoaTUYLo8NYevB.AdapterScope scope)
        {
            return ResolveScopeArgument(scope);
        }

        /// <summary>
        /// Expects a string array. Any other object fails the cast with InvalidCastException.
        /// </summary>
        internal static object ConcatStrings(object parts)
        {
            return string.Concat((string[])parts);
        }

        /// <summary>
        /// Returns the helper's ProcessStartOutput boxed as object. Run casts it back before
        /// reading its fields.
        /// </summary>
        internal static object StartProcess(object fileName, object arguments, object processLogger)
        {
            return Calmedor.Common.ProcessHelper.Start((string)fileName, (string)arguments, (Calmedor.Common.Logging.ILogger)processLogger);
        }

        internal static object GetException(object output)
        {
            return ((Calmedor.Common.ProcessStartOutput)output).Exception;
        }

        internal static int GetExitCode(object output)
        {
            return ((Calmedor.Common.ProcessStartOutput)output).ExitCode;
        }

        internal static object ConcatPair(object first, object second)
        {
            return string.Concat((string)first, (string)second);
        }

        internal static object GetOutput(object output)
        {
            return ((Calmedor.Common.ProcessStartOutput)output).Output;
        }

        internal static bool IsNullOrEmpty(object value)
        {
            return string.IsNullOrEmpty((string)value);
        }

        internal static object ConcatFour(object first, object second, object third, object fourth)
        {
            return string.Concat((string)first, (string)second, (string)third, (string)fourth);
        }

        /// <summary>
        /// The target must be a Logger, or the cast throws before anything is logged.
        /// </summary>
        internal static void LogWarning(object target, object message)
        {
            ((Calmedor.Common.Logging.Logger)target).Warn((string)message);
        }
    }
}
