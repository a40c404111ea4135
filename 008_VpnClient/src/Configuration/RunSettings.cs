/*
 * Holds three run options fixed at construction (an enabled flag, a target name and a retry
 * count), each read back through its own accessor method.
 */
namespace Configuration
{
	internal class RunSettings
	{
		private readonly bool enabled;

		private readonly int retryCount;

		private readonly string targetName;

		public RunSettings(bool enabled, string targetName, int retryCount)
		{
			this.enabled = enabled;
			this.retryCount = retryCount;
			this.targetName = targetName;
		}

		public bool IsEnabled()
		{
			return enabled;
		}

		public int RetryCount()
		{
			return retryCount;
		}

		public string TargetName()
		{
			return targetName;
		}
	}
}
