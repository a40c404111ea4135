/*
 * Keeps a named-pipe connection to a separate host process alive. GetHost creates the connection
 * on demand by running OnHostFaulted, which also runs when an open channel faults. OnHostFaulted
 * looks for a running host process in this assembly's directory, starts one if none is found,
 * closes any faulted channel and opens a new one. The new channel's Faulted event is wired back to
 * OnHostFaulted, so each fault repeats the cycle through the shared host field.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using Configuration;
using Calmedor.Common;
using Calmedor.MessagingHost.Contracts;
using Hosting;

namespace Watchdog
{
	internal class HostWatchdog
	{
		private readonly object baseDirectory;

		private object host;

		/// <summary>
		/// When no connection exists, this runs the reconnect path synchronously. If the channel
		/// then fails to open, host stays null and null is returned.
		/// </summary>
		public HostConnection GetHost()
		{
			if (host == null)
			{
				OnHostFaulted(null, null);
			}
			return (HostConnection)host;
		}

		private void SetHost(HostConnection value)
		{
			host = value;
		}

		public void OnHostFaulted(object sender = null, EventArgs e = null)
		{
			// Cleared first, so a failed reconnect leaves no stale connection behind.
			host = null;
			bool found = false;
			Process[] processes = (Process[])GetProcessesByName(ReplaceText(GetConfigValue(LookupString(366)), LookupString(390), ""));
			for (int i = 0; i < processes.Length; i++)
			{
				Process process = processes[i];
				try
				{
					// Only a process whose main module sits in the same directory as this assembly
					// counts, compared case-insensitively. A process whose module path cannot be
					// read throws and is skipped.
					if (PathsEqual(Path.GetDirectoryName((string)GetMainModulePath(process, 1024)), baseDirectory, StringComparison.OrdinalIgnoreCase))
					{
						found = true;
						break;
					}
				}
				catch (Exception)
				{
				}
			}
			if (!found)
			{
				StartProcess(CombinePath(baseDirectory, GetConfigValue(LookupString(366))), LookupString(402));
				// Delays opening the channel by two seconds after starting the process. The
				// started process is not checked further.
				Thread.Sleep(2000);
			}
			ICommunicationObject previous = sender as ICommunicationObject;
			if (previous != null)
			{
				// Unsubscribing before closing stops the old channel from calling this handler
				// again.
				previous.Faulted -= OnHostFaulted;
				CommunicationObjectExtensions.SafeClose(previous);
			}
			IMessagingHostService service = new ChannelFactory<IMessagingHostService>(new NetNamedPipeBinding(), (string)ConcatStrings(Configuration.GlobalConfig.Get((string)LookupString(416)), LookupString(448))).CreateChannel();
			// Only a channel that opens gets the fault handler and becomes the host. Otherwise
			// host stays null and the next GetHost call retries.
			if (TryOpenChannel(service))
			{
				SubscribeFaulted(service, new EventHandler(OnHostFaulted));
				SetHost(new HostConnection(service));
			}
		}

		public HostWatchdog()
		{
			InitializeDependencies();
			InitializeServices();
			// Set after both initialisation calls; used for matching running processes and for
			// building the executable path.
			baseDirectory = Path.GetDirectoryName(((Assembly)GetCurrentAssembly()).Location);
		}

		internal static object LookupString(int id)
		{
			return Resources.StringTable.kAioCVeBYA(id);
		}

		internal static object GetConfigValue(object key)
		{
			return Configuration.GlobalConfig.Get((string)key);
		}

		internal static object ReplaceText(object text, object oldValue, object newValue)
		{
			return ((string)text).Replace((string)oldValue, (string)newValue);
		}

		internal static object GetProcessesByName(object name)
		{
			return Process.GetProcessesByName((string)name);
		}

		internal static object GetMainModulePath(object process, int bufferSize)
		{
			return ProcessExtensions.GetMainModuleFileName((Process)process, bufferSize);
		}

		internal static bool PathsEqual(object first, object second, StringComparison comparison)
		{
			return string.Equals((string)first, (string)second, comparison);
		}

		internal static object CombinePath(object first, object second)
		{
			return Path.Combine((string)first, (string)second);
		}

		internal static object StartProcess(object fileName, object arguments)
		{
			return Process.Start((string)fileName, (string)arguments);
		}

		internal static object ConcatStrings(object first, object second)
		{
			return string.Concat((string)first, (string)second);
		}

		internal static bool TryOpenChannel(object channel)
		{
			return CommunicationObjectExtensions.TryOpen((ICommunicationObject)channel);
		}

		internal static void SubscribeFaulted(object channel, object handler)
		{
			((ICommunicationObject)channel).Faulted += (EventHandler)handler;
		}

		internal static void InitializeDependencies()
		{
			Resources.StringTable.f5Po5Bowsa();
		}

		internal static void InitializeServices()
		{
			Startup.Bootstrapper.foU4iW9zDIXBP();
		}

		internal static object GetCurrentAssembly()
		{
			return Assembly.GetExecutingAssembly();
		}
	}
}
