/*
 * Keeps a shortcut to the running executable in the user's Startup folder in step with the
 * AutoStart setting. Initialize hooks the setting's change event and then applies the current
 * value once, so the folder already matches the setting before any change arrives. Every later
 * change goes through the same update path.
 */
using Core.Services;
using Calmedor.Common.Sentry;
using Calmedor.Common.Core;
using System;
using System.IO;
using System.Reflection;

namespace AutoStart
{
	class AutoStartService : LoggedServiceBase
	{
		public AutoStartService(App.Navigation.Context.IClientServices appContext) : base(appContext, nameof(AutoStartService))
		{
		}

		public void Initialize()
		{
			try
			{
				GetAppContext().AppSettings.Settings.AutoStartChanged += OnAutoStartChanged;
				OnAutoStartChanged(this, GetAppContext().AppSettings.Settings.AutoStart);
			}
			catch (Exception e)
			{
				SentryLogger.Me.EnqueueException(e, ResourceLoader.StringResources.GetString(18898), null, null);
				// The failure is reported first and then rethrown, so the caller still sees that
				// setup failed.
				throw;
			}
		}

		private void OnAutoStartChanged(object sender, bool autoStart)
		{
			UpdateAutostart(autoStart);
		}

		private void UpdateAutostart(bool autoStart)
		{
			string startupFolderpath = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
			string shortcutName = Configuration.GlobalConfig.Get(ResourceLoader.StringResources.GetString(1454));
			string shortcutPath = Path.Combine(startupFolderpath, shortcutName + ResourceLoader.StringResources.GetString(18956));
			string exePath = Assembly.GetExecutingAssembly().Location;

			// When turning auto-start off, only a shortcut whose target matches this executable,
			// ignoring case, is deleted; a shortcut pointing to another path is left in place.
			if (!autoStart && !String.Equals(ShortcutHelper.ReadShortcutTarget(shortcutPath), exePath, StringComparison.OrdinalIgnoreCase))
			{
				return;
			}

			if (autoStart)
			{
				try
				{
					// Errors while writing or deleting the shortcut are only logged as warnings,
					// so a setting change never throws.
					ShortcutHelper.CreateShortcut(shortcutPath, exePath, "Automatically start Calmedor.");
				}
				catch (Exception e)
				{
					GetLogger().Warn(string.Format("Error while creating autostart for path: {0} Error: {1}", startupFolderpath, e.Message));
				}
			}
			else
			{
				try
				{
					File.Delete(shortcutPath);
				}
				catch (Exception e)
				{
					GetLogger().Warn(string.Format("Error while deleting autostart for path: {0} Error: {1}", startupFolderpath, e.Message));
				}
			}
		}
	}
}
