/*
 * Hands out named loggers through a replaceable Creator, which returns a VoidLogger for every name
 * until reassigned.
 */
using System;

namespace Calmedor.Common.Logging
{
    public abstract class LoggerFactory
    {
        public static Func<string, ILogger> Creator { internal get; set; }

        public static ILogger Get(string name)
        {
            return Creator(name);
        }

        static LoggerFactory()
        {
            Creator = _ => new VoidLogger();
        }
    }
}
