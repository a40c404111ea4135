/*
 * Backs an error dialog with a localized title and description and one command whose handler holds
 * the client services.
 */
using System.Windows;
using System.Windows.Input;
using App.Installer;
using App.Navigation.Context;
using DialogWindows;
using Calmedor.Localization;

namespace ErrorDialogs
{
	internal class FirewallErrorViewModel : DialogWindowBase
	{
		#region private member

		private readonly string title;
		private readonly ICommand commandContactSupport;

		#endregion

		/// <summary>The one action starts a repair install and closes the dialog.</summary>
		public FirewallErrorViewModel(IClientServices services) : base(services)
		{
			title = ResourceNames.Common_Error.ToString();
			// The handler keeps the services so that, when invoked, the command can reach the
			// installer launcher and the stored credentials.
			var handler = new DialogCloseHandler { owner = services };
			commandContactSupport = new App.Commands.RelayCommand(handler.OnDialogClose);
		}

		#region properties

		public override string Title
		{
			get { return title; }
		}
		public ICommand CommandContactSupport
		{
			get { return commandContactSupport; }
		}

		public string ErrorDescription
		{
			get { return ResourceNames.HideFirewallError_Description.ToString(); }
		}
		
		#endregion

		private sealed class DialogCloseHandler
		{
			public IClientServices owner;

			internal void OnDialogClose(object window)
			{
				// The command parameter must be a Window, and the repair install starts with the
				// stored UUID before the dialog closes with a false result.
				owner.GetInstallerLauncher().Install(InstallOptions.Repair, owner.AppSettings.Settings.Credentials.Uuid);
				((Window)window).DialogResult = false;
			}
		}
	}
}
