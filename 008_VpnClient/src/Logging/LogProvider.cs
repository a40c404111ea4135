/*
 * Holds one shared Logger, built in the static constructor from two resource strings, and offers
 * thin wrappers over array initialization, network interface enumeration, thread sleep, resource
 * string lookup and warning logging. Most wrappers take or return plain object values. Where a
 * wrapper casts an argument back to its concrete type, passing the wrong type throws
 * InvalidCastException at that call.
 */
using Calmedor.Common;
using Calmedor.Common.Logging;

using Newtonsoft.Json;

using System;

using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;

using System.Runtime.CompilerServices;

namespace Logging
{
    static class LogProvider
    {
        static readonly Logger logger;

        [MethodImpl(MethodImplOptions.NoInlining)]
        static LogProvider()
        {
            logger = new Logger((string)GetResource(10348), (string)GetResource(1172));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void InitializeArray(object array, RuntimeFieldHandle field)
        {
            RuntimeHelpers.InitializeArray((Array)array, field);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetAllNetworkInterfaces()
        {
            return NetworkInterface.GetAllNetworkInterfaces();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SleepMilliseconds(int milliseconds)
        {
            Thread.Sleep(milliseconds);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetResource(int id)
        {
            return ResourceStore.ResourceStrings.GetString(id);
        }

        /// <summary>
        /// The message is formatted with the args array by string.Format before the warning is
        /// written, so placeholders without matching args throw FormatException.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void LogWarning(object target, object message, object args)
        {
            ((Logger)target).Warn(string.Format((string)message, (object[])args));
        }
    }
}
