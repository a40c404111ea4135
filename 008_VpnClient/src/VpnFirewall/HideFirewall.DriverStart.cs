/*
 * Starts the packet-filter driver and handles failures from that start, and offers a large set of
 * static one-line helpers. Connect is the only multi-step path: start attempt, driver file copy,
 * driver registration, an external process, then a final start; each failure either falls through
 * to the next step or is thrown. HandleConnectionError takes such an exception, chooses a log call
 * from its type and stop flag, stops filtering and raises the exceptionHandler event. The static
 * constructor only stores a lazy factory for the shared instance. The remaining helpers take
 * untyped object arguments, cast them to one concrete type and forward to a single library or
 * instance call, so a wrong argument type fails at run time with InvalidCastException rather than
 * at compile time.
 */
using Calmedor.Common;
using Calmedor.Common.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using FirewallStatus;
using Calmedor.ComLib;
using NativeInterop;
using NetworkAdapters;
using NetworkRoutes;
using SystemBackup;

namespace Calmedor.VpnLib
{
	public partial class HideFirewall
	{
		/// <summary>
		/// Starts the filter driver, trying up to three times. If the first start fails, the
		/// driver file is copied from the assembly folder into the system folder and checked again.
		/// If that check still fails, an external process is run. Any failure still left after that
		/// is thrown with diagnostic data attached.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private ConnectState Connect()
		{
			// One state object is passed to every StartFirewallClient call, so whichever attempt
			// succeeds returns this same instance.
			ConnectState state = new ConnectState();
			WriteLoggerDebug(logger, GetResourceString(16474));
			// The driver name comes from string id 16524 here and in every later start and
			// registration call; StringTable.GetString and GetResourceString return the same
			// value, since the latter forwards to the former.
			NfStatus status = StartFirewallClient(GetResourceString(16524), state);
			if (status != NfStatus.Success)
			{
				WriteLoggerDebug(logger, string.Format((string)GetResourceString(16552), status));
				// The source file path is the executing assembly's folder, then a fixed subfolder,
				// then a platform folder chosen by Is64BitOperatingSystem, then the driver file
				// name.
				object directory = GetDirectoryName(GetAssemblyLocation(Assembly.GetExecutingAssembly()));
				string platform = (string)(Is64BitOperatingSystem() ? GetResourceString(16626) : GetResourceString(16614));
				string sourcePath = (string)CombinePaths(directory, GetResourceString(12616), platform, GetResourceString(16640));
				// Stays false when the copy throws or the destination is absent afterwards; it is
				// only recorded in the exception data and never changes the control flow.
				bool installed = false;
				try
				{
					// Turns off WOW64 file-system redirection for the calling thread, so a 32-bit
					// process writing under the System folder reaches the native folder; the
					// finally block turns it back on even when the copy throws.
					IpHelperNative.Wow64EnableWow64FsRedirection(false);
					string tempFileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), StringTable.GetString(16676), (string)GetResourceString(16640));
					CopyFile(sourcePath, tempFileName, true);
					// This checks only that the destination exists, so a file already present from
					// an earlier run also counts as installed.
					installed = FileExists(tempFileName);
				}
				catch (Exception ex)
				{
					// A copy failure is logged and swallowed, so driver registration below is
					// still attempted.
					LoggerExtensions.ErrorWithSentry((ILogger)logger, StringTable.GetString(16694), ex, null, null);
				}
				finally
				{
					IpHelperNative.Wow64EnableWow64FsRedirection(true);
				}
				status = FirewallClient.RegisterDriver((string)GetResourceString(16524));
				if (status != NfStatus.Success)
				{
					// The process result supplies the exit code, captured output and any start
					// exception, all of which are read below.
					ProcessStartOutput processStartOutput = (ProcessStartOutput)StartProcess(StringTable.GetString(16740), GetResourceString(16748), null);
					// Only exit code 1056 gets one more start attempt. If that attempt succeeds,
					// the method returns early with the same state object.
					if (GetProcessExitCode(processStartOutput) == 1056)
					{
						WriteLoggerDebug(logger, StringTable.GetString(16788));
						if (StartFirewallClient(StringTable.GetString(16524), state) == NfStatus.Success)
						{
							WriteLoggerDebug(logger, GetResourceString(17344));
							return state;
						}
					}
					// The message carries the RegisterDriver status, not the status of the
					// exit-code-1056 retry, so a failed retry's own status is not reported.
					ConnectionException connectionException = new ConnectionException(string.Format((string)GetResourceString(16934), status, GetProcessExitCode(processStartOutput)));
					AddDictionaryEntry(GetExceptionData(connectionException), GetResourceString(17058), installed);
					// The stop flag is true for every exit code except 577; for example, exit code
					// 5 gives true and HandleConnectionError logs with the extra tag, while 577
					// gives false and takes the plain LogError path.
					SetStopRequested(connectionException, GetProcessExitCode(processStartOutput) != 577);
					// Output and the process exception are added to Data only when present, so the
					// thrown exception always carries the installed entry but not always these
					// two.
					if (!IsNullOrEmptyString(processStartOutput.Output))
					{
						AddDictionaryEntry(GetExceptionData(connectionException), StringTable.GetString(17088), GetProcessOutput(processStartOutput));
					}
					if (GetProcessException(processStartOutput) != null)
					{
						connectionException.Data.Add(StringTable.GetString(17110), GetProcessException(processStartOutput).ToString());
					}
					throw connectionException;
				}
				// Reached only when RegisterDriver succeeded; this is the last start attempt and
				// it has no further fallback.
				WriteLoggerDebug(logger, GetResourceString(17138));
				status = StartFirewallClient(StringTable.GetString(16524), state);
				if (status != NfStatus.Success)
				{
					// A plain Exception, not ConnectionException, so HandleConnectionError logs it
					// through its first branch with no tag list.
					throw new Exception(string.Concat(GetResourceString(17250), status));
				}
			}
			WriteLoggerDebug(logger, GetResourceString(17344));
			return state;
		}

		/// <summary>
		/// Picks one of three log calls: an exception that is not a ConnectionException goes to
		/// ErrorWithSentry with no tags, one with the stop flag set adds a one-item tag list, and
		/// the rest go to LogError. In every case filtering is then stopped and the
		/// exceptionHandler event is raised with EventArgs.Empty.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void HandleConnectionError(Exception error, string message)
		{
			ConnectionException connectionException = error as ConnectionException;
			if (connectionException == null)
			{
				LoggerExtensions.ErrorWithSentry((ILogger)logger, message, error, null, null);
			}
			else if (GetStopFlag(connectionException))
			{
				LoggerExtensions.ErrorWithSentry((ILogger)logger, message, error, null, new List<string> { StringTable.GetString(17388) });
			}
			else
			{
				LogError(logger, message, error);
			}
			StopFiltering();
			// Copying the field to a local first keeps a concurrent unsubscribe between the null
			// check and the call from leaving a null delegate to invoke.
			EventHandler eventHandler = exceptionHandler;
			if (eventHandler != null)
			{
				RaiseEvent(eventHandler, this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Runs before the first access to any static member; it only stores the factory, and no
		/// instance is built until lazyInstance.Value is read.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		static HideFirewall()
		{
			// Lazy with isThreadSafe true runs CreateService at most once, on the first Value access.
			lazyInstance = new Lazy<HideFirewall>(AddressFilters.Instance.CreateService, isThreadSafe: true);
		}

		/// <summary>
		/// Casts the ikeSaClient field; a value that is not a UdpClient throws InvalidCastException
		/// before Close runs.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void CloseUdpClient()
		{
			((UdpClient)ikeSaClient).Close();
		}

		/// <summary>
		/// Passes ipSecSaClient to a one-argument CloseUdpClient overload, not to the parameterless
		/// method above.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void ReleaseHandle()
		{
			CloseUdpClient(ipSecSaClient);
		}

		/// <summary>
		/// Combining with a null current returns handler itself, which is how the first subscriber
		/// is added.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object CombineDelegates(object current, object handler)
		{
			return Delegate.Combine((Delegate)current, (Delegate)handler);
		}

		/// <summary>
		/// Reads currentInstance, a field separate from lazyInstance, so this does not trigger the
		/// lazy factory.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static bool IsInstanceNull()
		{
			return currentInstance == null;
		}

		/// <summary>
		/// Returns null when currentInstance is null; a value of another type throws
		/// InvalidCastException.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static HideFirewall GetInstance2()
		{
			return (HideFirewall)currentInstance;
		}

		/// <summary>
		/// Delegate.Remove returns null once the last handler is removed, and returns current
		/// unchanged when handler is not in its list.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object RemoveDelegate(object current, object handler)
		{
			return Delegate.Remove((Delegate)current, (Delegate)handler);
		}

		/// <summary>
		/// Fills the array from the static data blob of the given field; the element type and size
		/// must match that blob.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void InitializeArray(object array, RuntimeFieldHandle field)
		{
			RuntimeHelpers.InitializeArray((Array)array, field);
		}

		/// <summary>
		/// The byte array is in network order, 4 bytes for an IPv4 address and 16 for IPv6.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object GetAddressBytes(object address)
		{
			return ((IPAddress)address).GetAddressBytes();
		}

		/// <summary>
		/// Returns object, so callers cast to string, as Connect does around its format calls.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object GetResourceString(int id)
		{
			return StringTable.GetString(id);
		}

		/// <summary>
		/// Each call adds one more subscription, so calling it twice with the same handler makes
		/// the handler run twice per change.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void AddSettingsChanged(object configuration, object handler)
		{
			((Settings.Configuration)configuration).SettingsChanged += (EventHandler)handler;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object GetSubLogger(object logger, object name)
		{
			return ((Logger)logger).GetSubLogger((string)name);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object GetHideFirewallBackup(object backup)
		{
			return ((BackupSettings)backup).HideFirewallBackup;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void WriteDebug(object logger, object message)
		{
			((ILogger)logger).Debug((string)message);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object GetBackup(object configuration)
		{
			return ((Settings.Configuration)configuration).Backup;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object FormatString(object format, object arg)
		{
			return string.Format((string)format, arg);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void DeleteRoute(IpHelperNative.IpForwardRow route)
		{
			NativeHelpers.DeleteRoute(route);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void WriteError(object logger, object message, object exception)
		{
			((ILogger)logger).Error((string)message, (Exception)exception);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void ClearList(object routes)
		{
			((List<IpHelperNative.IpForwardRow>)routes).Clear();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void DisposeObject(object disposable)
		{
			((IDisposable)disposable).Dispose();
		}

		/// <summary>
		/// Casts to the concrete Logger type, unlike WriteDebug, which takes the ILogger interface;
		/// passing an ILogger of another class here throws InvalidCastException.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void WriteLoggerDebug(object logger, object message)
		{
			((Logger)logger).Debug((string)message);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void RefreshAdapter(object adapter)
		{
			((NetworkAdapter)adapter).Refresh();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static uint GetInterfaceIndex(object adapter)
		{
			return ((NetworkAdapter)adapter).GetInterfaceIndex();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object GetRemoteAddress(object binding)
		{
			return ((AdapterBinding)binding).RemoteAddress;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static bool HasIPv6(object adapter)
		{
			return ((NetworkAdapter)adapter).HasIPv6();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object GetDnsServerLists(object adapter)
		{
			return ((NetworkAdapter)adapter).GetDnsServerLists();
		}

		/// <summary>
		/// Returns false once the enumerator has passed the last element.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static bool AdvanceEnumerator(object enumerator)
		{
			return ((IEnumerator)enumerator).MoveNext();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object ConcatStrings(object first, object second)
		{
			return (string)first + (string)second;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void WriteWarning(object logger, object message)
		{
			((ILogger)logger).Warn((string)message);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object GetFirewallParams(object settings)
		{
			return ((ServiceSettings)settings).FirewallParams;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static SplitTunnelMode GetSplitTunnelMode(object firewallParams)
		{
			return ((FirewallParams)firewallParams).Mode;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object GetNewLine()
		{
			return Environment.NewLine;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void WriteLoggerInfo(object logger, object message)
		{
			((Logger)logger).Info((string)message);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object GetAddress(object addressInformation)
		{
			return ((IPAddressInformation)addressInformation).Address;
		}

		/// <summary>
		/// Casting args to object[] spreads its elements into separate format items, whereas
		/// FormatString passes its single argument as item 0.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object FormatWithArgs(object format, object args)
		{
			return string.Format((string)format, (object[])args);
		}

		/// <summary>
		/// The ushort parameter limits the value to 0 through 65535, the full range a port number
		/// can take.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void SetRemotePortMin(object o, ushort @as)
		{
			((AdapterHandle)o).SetRemotePortMin(@as);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void SetRemotePortMax(object o, ushort @as)
		{
			((AdapterHandle)o).SetRemotePortMax(@as);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void SetLocalPortMin(object o, ushort @as)
		{
			((AdapterHandle)o).SetLocalPortMin(@as);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void SetLocalPortMax(object o, ushort @as)
		{
			((AdapterHandle)o).SetLocalPortMax(@as);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static bool GetLimitAppsToVpn(object firewallParams)
		{
			return ((FirewallParams)firewallParams).LimitAppsToVpn;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static bool GetLimitConnectivityToVpn(object firewallParams)
		{
			return ((FirewallParams)firewallParams).LimitConnectivityToVpn;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static int GetListCount(object list)
		{
			return ((List<string>)list).Count;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static ushort GetRemotePortMin(object o)
		{
			return ((AdapterHandle)o).GetRemotePortMin();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static ushort GetLocalPortMin(object o)
		{
			return ((AdapterHandle)o).GetLocalPortMin();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static ushort GetRemotePortMax(object o)
		{
			return ((AdapterHandle)o).GetRemotePortMax();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static ushort GetLocalPortMax(object o)
		{
			return ((AdapterHandle)o).GetLocalPortMax();
		}

		/// <summary>
		/// The action is handed to Try.Catch unchanged; it must be an Action, or the cast throws
		/// InvalidCastException.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void RunSafely(object action)
		{
			Calmedor.Common.Try.Catch((Action)action);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static int GetFreePort()
		{
			return Helpers.NetworkHelper.GetFreePort();
		}

		/// <summary>
		/// On a little-endian machine this reverses the byte order, so 1 becomes 16777216
		/// (0x01000000).
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static int ToNetworkOrder(int value)
		{
			return IPAddress.HostToNetworkOrder(value);
		}

		/// <summary>
		/// Returns -1 when value is not found and 0 when value is empty.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static int IndexOfString(object text, object value, StringComparison comparison)
		{
			return ((string)text).IndexOf((string)value, comparison);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static int GetStringLength(object text)
		{
			return ((string)text).Length;
		}

		/// <summary>
		/// Throws ArgumentOutOfRangeException when start plus length exceeds the string's length.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object SubstringRange(object text, int start, int length)
		{
			return ((string)text).Substring(start, length);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object SubstringFrom(object text, int start)
		{
			return ((string)text).Substring(start);
		}

		/// <summary>
		/// toHead and purpose are passed to AddRule unchanged; only the client and the purpose are
		/// cast.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void AddFirewallRule(object client, NetFilter.NF_RULE rule, int toHead, object purpose)
		{
			((FirewallClient)client).AddRule(rule, toHead, (string)purpose);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object FormatWithTwoArgs(object format, object arg0, object arg1)
		{
			return string.Format((string)format, arg0, arg1);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object GetSettings(object configuration)
		{
			return ((Settings.Configuration)configuration).GetSettings();
		}
	}
}
