/*
 * Holds one shared static logger named after the NetworkLogger class.
 */
using Calmedor.Common.Logging;

namespace NetworkLogging
{
	internal abstract class NetworkLogger
	{
		private static readonly ILogger Logger = LoggerFactory.Get(nameof(NetworkLogger));
	}
}
