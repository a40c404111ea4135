/*
 * Builds a list of programs from several sources in parallel: machine-wide registry command
 * entries, values of a current-user registry key, a fixed set of candidate paths, a companion file
 * found beside one known entry, and, when asked, packaged apps listed under the current user. Each
 * source runs on its own pool task and adds WorkspaceItem entries to one shared ConcurrentBag, so
 * the sources need no order among themselves. GetInstalledAppsAsync waits for all five tasks, and
 * only then does GetDistinctPrograms read the bag, keep one entry per path and sort the result by
 * name. Most failures are caught inside a source, so one bad entry does not end the scan.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Calmedor.Common;
using Calmedor.Common.Logging;
using Microsoft.Win32;
using ObjectExtensions;
using Projects;
using StringResources = ResourceLoader.StringResources;

namespace Calmedor {
	internal class InstalledAppsLoader {

		/// <summary>
		/// Candidate paths read by ReadFromProgramFiles. A path only becomes an entry when
		/// CreateProgramEntry returns a non-null item for it.
		/// </summary>
		private readonly string[] knownProgramPaths;
		/// <summary>
		/// All scan tasks add to this at the same time, and ConcurrentBag makes those adds
		/// thread-safe. Nothing is ever removed, so a second call on the same instance also returns
		/// the first call's entries.
		/// </summary>
		private readonly ConcurrentBag<WorkspaceItem> installedPrograms;
		private readonly ILogger logger;

		public InstalledAppsLoader() {
			knownProgramPaths = new string[] {
				StringResources.GetString(18738),
				StringResources.GetString(18754),
				StringResources.GetString(18770),
				StringResources.GetString(18784)
			};
			installedPrograms = new ConcurrentBag<WorkspaceItem>();
			logger = LoggerFactory.Get(StringResources.GetString(18798));
		}

		/// <summary>
		/// All five scans start before any is awaited, so they run concurrently; with
		/// scanWindowsApps false, the fifth task does nothing. The bag is read only after WhenAll,
		/// so no scan is still adding while GetDistinctPrograms enumerates.
		/// </summary>
		public async Task<IReadOnlyCollection<WorkspaceItem>> GetInstalledAppsAsync(bool scanWindowsApps) {
			Task registryTask = Task.Run(() => ReadRegistryUninstallSwInfo());
			Task autoStartTask = Task.Run(() => ParseAutoStartReg());
			Task programFilesTask = Task.Run(() => ReadFromProgramFiles());
			Task appTask = Task.Run(() => ReadApp());
			Task windowsAppsTask = Task.Run(() => {
				if (scanWindowsApps)
					UpdateImplAppsKey();
			});

			await Task.WhenAll(registryTask, autoStartTask, programFilesTask, appTask, windowsAppsTask);

			return GetDistinctPrograms();
		}

		#region Implementation

		/// <summary>
		/// SHLoadIndirectString resolves an indirect resource reference into its text and writes it
		/// into a buffer of 1024 characters. The method returns the buffer's contents and ignores
		/// the return code. The cast throws if input is not a string.
		/// </summary>
		private static string replaceXmlAttrs(object input) {
			StringBuilder sb = new StringBuilder(1024);

			SHLoadIndirectString(
				(string)input,
				sb,
				sb.Capacity,
				IntPtr.Zero);

			return sb.ToString();
		}

		[DllImport("shlwapi.dll", BestFitMapping = false, CharSet = CharSet.Unicode, ExactSpelling = true, ThrowOnUnmappableChar = true)]
		private static extern int SHLoadIndirectString(string pszSource, [Out] StringBuilder pszOutBuf, int cchOutBuf, IntPtr ppvReserved);

		/// <summary>
		/// Runs only on Windows 8 or later. For each subkey it searches the directory named in that
		/// subkey, including subfolders, for files matching a pattern, and skips the package if
		/// nothing matches. Any exception for one package drops only that package.
		/// </summary>
		private void UpdateImplAppsKey() {
			if (!OSVersionHelper.IsWindows8OrGreater) {
				return;
			}

			using (RegistryKey key = Registry.CurrentUser.OpenSubKey(StringResources.GetString(17144))) {
				if (key == null)
					return;

				foreach(string keyName in key.GetSubKeyNames()) {
					try {
						List<string> exeFiles;
						string displayName;

						using (RegistryKey sk = key.OpenSubKey(keyName)) {
							exeFiles = Directory.EnumerateFiles(Convert.ToString(sk.GetValue(StringResources.GetString(17352))), StringResources.GetString(17390), SearchOption.AllDirectories).ToList();

							if (exeFiles.Count == 0) {
								continue;
							}

							displayName = Convert.ToString(sk.GetValue(StringResources.GetString(17404)));

							// A name that starts with a marker is resolved through
							// replaceXmlAttrs. If that gives an empty string, the description of
							// the first found file is used instead.
							if (displayName.StartsWith(StringResources.GetString(17430))) {
								string resolvedName = replaceXmlAttrs(displayName);
								displayName = resolvedName != string.Empty ? resolvedName : FileHelpers.GetFileDescription(exeFiles[0]);
							}
						}

						Uri iconUri = null;

						// The icon comes from a second key built around the package name, and only
						// the first child of that key is read.
						using (RegistryKey appKey = Registry.CurrentUser.OpenSubKey(StringResources.GetString(17436) + keyName + StringResources.GetString(17568))) {
							if (appKey != null) {
								string[] appNames = appKey.GetSubKeyNames();

								if (appNames.Length != 0) {
									using (RegistryKey subkey = appKey.OpenSubKey(appNames[0])) {
										try {
											iconUri = new Uri(replaceXmlAttrs(Convert.ToString(subkey.GetValue(StringResources.GetString(17610)))));
										} catch (Exception) {
											// the icon is optional
										}
									}
								}
							}
						}

						WorkspaceItem ii = new WorkspaceItem();
						ii.Name = displayName;
						ii.Path = exeFiles[0];
						ii.Icon = iconUri;

						// For example, with three matches, Path gets the first and Paths gets the
						// other two.
						if (exeFiles.Count > 1) {
							exeFiles.RemoveAt(0);
							ii.Paths = exeFiles.ToArray();
						}

						installedPrograms.Add(ii);
					} catch (Exception) {
						// a broken package must not stop the scan of the others
					}
				}
			}
		}

		/// <summary>
		/// Opens the first of two machine-wide keys that exists. For each subkey that has a command
		/// subkey, it builds an entry from that subkey's default value. An error in one subkey is
		/// logged and the loop goes on. ReadWindows10Program runs only when one of the two keys
		/// opened.
		/// </summary>
		private void ReadRegistryUninstallSwInfo() {
			try {
				using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(StringResources.GetString(18144)) ?? Registry.LocalMachine.OpenSubKey(StringResources.GetString(18240))) {
					if (rk == null) {
						return;
					}

					foreach (string keyName in rk.GetSubKeyNames()) {
						try {
							using (RegistryKey subkey = rk.OpenSubKey(keyName))
							using (RegistryKey commandKey = subkey == null ? null : subkey.OpenSubKey(StringResources.GetString(18312))) {
								if (commandKey == null)
									continue;

								WorkspaceItem swInfo = FileHelpers.BuildFileEntry(commandKey.GetValue("").ToString());
								// The name comes from the file description of the path, not from
								// the registry.
								swInfo.Name = FileHelpers.GetFileDescription(swInfo.Path);

								// Paths with certain endings get a fixed one-item Paths array. If
								// both checks match, the second assignment wins.
								if (swInfo.Path.EndsWith(StringResources.GetString(18338), StringComparison.OrdinalIgnoreCase)) {
									swInfo.Paths = new string[] { StringResources.GetString(18380) };
								}
								if (swInfo.Path.EndsWith(StringResources.GetString(18402), StringComparison.OrdinalIgnoreCase)) {
									swInfo.Paths = new string[] { StringResources.GetString(18402) };
								}

								installedPrograms.Add(swInfo);
							}
						} catch (Exception exc) {
							logger.Error(StringResources.GetString(18430), exc);
						}
					}

					ReadWindows10Program();
				}
			} catch (Exception ex) {
				logger.Error(StringResources.GetString(18494), ex);
			}
		}

		/// <summary>
		/// Adds one fixed entry on Windows 10 or later when its file exists. It has no catch of its
		/// own, so its exceptions reach the handler in ReadRegistryUninstallSwInfo.
		/// </summary>
		private void ReadWindows10Program() {
			if (!OSVersionHelper.IsWindows10OrGreater)
				return;

			string path = StringResources.GetString(18538);

			if (!File.Exists(path))
				return;

			WorkspaceItem swInfo = new WorkspaceItem();
			swInfo.Path = path;
			swInfo.Paths = new string[] { StringResources.GetString(18696) };
			swInfo.Name = FileHelpers.GetFileDescription(swInfo.Path);

			installedPrograms.Add(swInfo);
		}

		/// <summary>
		/// Each value's data under a current-user key goes through ParseRunValue, and only non-null
		/// results are added. A value that throws is logged and skipped.
		/// </summary>
		private void ParseAutoStartReg() {
			try {
				using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(StringResources.GetString(17804))) {
					if (rk != null) {
						string[] swNames = rk.GetValueNames();
						foreach(string sw in swNames) {
							try {
								WorkspaceItem swInfo = ParseRunValue(rk.GetValue(sw).ToString());

								if (swInfo != null) {
									installedPrograms.Add(swInfo);
								}
							} catch (Exception e) {
								logger.Error(StringResources.GetString(17970), e);
								continue;
							}

						}
					}
				}
			} catch (Exception e) {
				logger.Error(StringResources.GetString(18046), e);
			}

		}

		/// <summary>
		/// First tries the value with a fixed prefix added. If that gives null and the value
		/// contains a certain substring, every occurrence of it is removed and the result is tried.
		/// Otherwise null is returned.
		/// </summary>
		private static WorkspaceItem ParseRunValue(string value) {
			WorkspaceItem swInfo = CreateProgramEntry(StringResources.GetString(18102) + value);

			if (swInfo != null)
				return swInfo;

			if (value.Contains(StringResources.GetString(18132))) {
				value = value.Replace(StringResources.GetString(18132), "");
				return CreateProgramEntry(value);
			}

			return swInfo;
		}

		private void ReadFromProgramFiles() {
			foreach (var filePath in knownProgramPaths) {
				try {
					WorkspaceItem swInfo = CreateProgramEntry(filePath);

					if (swInfo != null) {
						installedPrograms.Add(swInfo);
					}
				} catch (Exception ex) {
					// The failing path is attached to the exception's Data before logging, and the
					// remaining paths are still tried.
					ex.Data.Add(StringResources.GetString(17622), filePath);
					logger.Error(StringResources.GetString(17644), ex);
				}
			}
		}

		/// <summary>
		/// Only the companion file is added, never the main entry itself. Its path is the main
		/// entry's directory with a fixed string appended, and it is added only when that file
		/// exists.
		/// </summary>
		private void ReadApp() {
			try {
				WorkspaceItem mainApp = CreateProgramEntry(StringResources.GetString(17712));

				if (mainApp == null)
					return;

				string companionPath = new FileInfo(mainApp.Path).DirectoryName + StringResources.GetString(17730);

				if (!File.Exists(companionPath))
					return;

				WorkspaceItem ii = FileHelpers.BuildFileEntry(companionPath);
				ii.Name = FileHelpers.GetFileDescription(ii.Path);

				installedPrograms.Add(ii);
			} catch (Exception e) {
				logger.Error(StringResources.GetString(17748), e);
			}
		}

		/// <summary>
		/// All single-path lookups go through here. A null result means the path produced no entry.
		/// </summary>
		private static WorkspaceItem CreateProgramEntry(string path) {
			return FileHelpers.ToFileEntry(path);
		}

		/// <summary>
		/// Compares Path with exact, case-sensitive equality. Which of several duplicates survives
		/// depends on the bag's enumeration order. The All check scans the growing result list once
		/// for each item.
		/// </summary>
		private IReadOnlyCollection<WorkspaceItem> GetDistinctPrograms() {
			List<WorkspaceItem> result = new List<WorkspaceItem>();

			foreach (WorkspaceItem program in installedPrograms) {
				if (result.All(sw => sw.Path != program.Path)) {
					result.Add(program);
				}
			}

			return result.OrderBy(sw => sw.Name).ToList();
		}

        #endregion
    }
}
