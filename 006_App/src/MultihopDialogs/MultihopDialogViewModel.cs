/*
 * Backs a dialog for one multihop route. It exposes the route, a formatted name, fixed title
 * colors, a fixed width and two commands. Both commands are relay commands bound to methods of a
 * private helper object. That object keeps the parent view model, the list item and the delete
 * callback alive after the constructor returns. Each command expects its parameter to be the
 * dialog's Window.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using App.Servers;
using DialogWindows;
using Calmedor.Localization;
using Routes;
using LocationItems;
using MultihopItems;
using MultihopLocations;
using ResourceLoader;

namespace MultihopDialogs
{
	internal class MultihopDialogViewModel : DialogWindowBase, IMultihopItem
	{
		private readonly IServerListVM parent;

		private readonly IServerLocation multihop;

		private readonly ICommand commandConnect;

		private readonly ICommand commandDelete;

		private readonly Brush titleBackground;

		private readonly Brush titleForeground;

		private readonly Brush closeButtonColor;

		private readonly int windowWidth;

		/// <summary>
		/// Connect closes the dialog, returns to the main page and connects the route; delete
		/// closes it and runs the delete action the list passes.
		/// </summary>
		public MultihopDialogViewModel(MultihopListItem multihop, MultihopViewModel parent, Action delete) : base(parent.Context)
		{
			this.parent = parent;
			this.multihop = multihop;
			// The helper captures the constructor arguments so the commands can still reach them
			// when invoked later.
			var closure = new ConnectClosure { MainVm = parent, ListItem = multihop, Callback = delete };
			commandConnect = new App.Commands.RelayCommand(closure.StartConnect);
			commandDelete = new App.Commands.RelayCommand(closure.CloseDialog);
			titleBackground = new SolidColorBrush(Color.FromArgb(255, 248, 251, 252));
			titleForeground = new SolidColorBrush(Colors.Black);
			closeButtonColor = new SolidColorBrush(Color.FromArgb(255, 192, 192, 192));
			windowWidth = 380;
		}

        public IServerListVM Parent => parent;

		public IServerLocation Multihop => multihop;

		public ICommand CommandConnect => commandConnect;

		public ICommand CommandDelete => commandDelete;

		/// <summary>
		/// The resource template receives three arguments: the tab text, then the entry and exit
		/// display names.
		/// </summary>
		public string DisplayName => string.Format(StringResources.GetString(13224), Calmedor.Localization.ResourceNames.NewMultihopVpn_Tab, Multihop.Entry.NetworkInfoDisplayName, Multihop.Exit.NetworkInfoDisplayName);

        public override string Title => Calmedor.Localization.ResourceNames.UI_Tray_Quick_connect.ToString();

		public override Brush TitleBackground => titleBackground;

		public override Brush TitleForeground => titleForeground;

		public override Brush CloseButtonColor => closeButtonColor;

		public override int WindowWidth => windowWidth;

		/// <summary>
		/// Only the height follows the content; the width stays at WindowWidth.
		/// </summary>
		public override SizeToContent? SizeToContent => System.Windows.SizeToContent.Height;

		private sealed class ConnectClosure
		{
			public MultihopViewModel MainVm;

			public MultihopListItem ListItem;

			public Action Callback;

			/// <summary>
			/// The cast requires the command parameter to be the Window; a null or non-Window value
			/// throws before anything else runs.
			/// </summary>
			internal async void StartConnect(object o)
			{
				((Window)o).DialogResult = false;
				// Navigation runs synchronously before the await, so the main page is shown while
				// the connection attempt is still in progress.
				MainVm.NavigationVM.CommandMain.Execute(null);
				await MainVm.BaseWindowVM.MainFormVM.TryConnectToServerAsync(ListItem.NetworkInfo, ListItem.IsDefault);
			}

			internal void CloseDialog(object o)
			{
                ((Window)o).DialogResult = false;
                // Copying the field to a local means the null check and the call see the same
                // delegate.
                Action callback = this.Callback;
				if (callback != null)
				{
					callback();
				}
			}
		}
	}
}
