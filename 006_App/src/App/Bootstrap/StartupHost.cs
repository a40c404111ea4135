/*
 * Defines a host whose constructor just passes its context and options to HostBase.
 */
using System.Security.Permissions;

namespace App.Bootstrap
{
	internal class StartupHost : HostBase
	{
		public StartupHost(HostContext e, HostOptions i) : base(e, i)
		{
		}
	}
}
