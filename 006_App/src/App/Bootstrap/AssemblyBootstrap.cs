namespace App.Bootstrap
{
	/// <summary>
	/// The guard StartupApplication asks before its required-file check. Nothing in the first
	/// commit makes it ready, so the check always runs.
	/// </summary>
	internal static class AssemblyBootstrap
	{
		internal static bool IsReady() => false;
	}
}
