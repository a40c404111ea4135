/*
 * Deletes every file in a resource-named subfolder of the data directory through a static
 * singleton, whose DeleteTempFiles OnProcessExited caches as a delegate; a missing folder means
 * nothing is done.
 */
using System;
using System.IO;
using Calmedor.Common;
using Paths;
using Resources;


namespace VpnClient
{
	internal partial class SoftEtherConnection
	{
		[Serializable]
		private sealed class TempFileCleaner
		{
			public static readonly TempFileCleaner Instance;

			public static Action CleanupAction;

			static TempFileCleaner()
			{
				Instance = new TempFileCleaner();
			}

			internal void DeleteTempFiles()
			{
				string path = Path.Combine(AppPaths.GetDataDirectory(), StringResources.Get(31620));
				if (!Directory.Exists(path))
				{
					return;
				}
				foreach (string current in System.IO.Directory.EnumerateFiles(path))
				{
					IOHelper.SafeDelete(current);
				}
			}
		}
	}
}
