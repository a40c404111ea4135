/*
 * A view model for picking applications to add to split tunneling. It scans installed applications
 * in the background, hides any that match an entry in the initial list, and shows the rest as a
 * selectable collection. The constructor starts the first scan, and changing ShowWindowsApps
 * starts another. IsBusy is true while a scan runs, and both commands stay disabled during that
 * time. Users can select or clear every entry at once, or browse for a program file, which is
 * added already selected.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using App.Commands;
using App.Localization;
using Configuration;
using Calmedor.Common;
using Calmedor.Localization;
using Microsoft.Win32;
using ObjectExtensions;
using Projects;
using SplitTunneling;
using SplitTunnelingApp;
using VpnApp.Theme.Contracts.SettingsPage;
using Calmedor;

internal class SplitTunnelingAppsViewModel : ObservableViewModel, AppSelection2.IAppSelector
{
	public SplitTunnelingAppsViewModel(string subTitle, IEnumerable<ISplitTunnelingApplicationInfoVM> initialApps)
	{
		ResourceLoader.StringResources.Initialize();
		this._subTitle = subTitle;
		this._initialApps = initialApps;
		// Both commands can run only while IsBusy is false.
		this._commandSelectAll = new RelayCommand(new Action<object>(this.SelectAll), () => !this.IsBusy);
		this._commandLoadAnotherApp = new RelayCommand(new Action<object>(this.LoadAnotherApp), () => !this.IsBusy);
		this.ReloadApps();
	}

	public bool IsBusy
	{
		get
		{
			return this._isBusy;
		}
		private set
		{
			// Each change to IsBusy re-evaluates both commands so that bound controls enable or
			// disable to match.
			base.SetProperty<bool>(ref this._isBusy, value, ResourceLoader.StringResources.GetString(6710), null);
			((RelayCommand)this._commandSelectAll).InvalidateOnDispatcher();
			((RelayCommand)this._commandLoadAnotherApp).InvalidateOnDispatcher();
		}
	}

	public ObservableCollection<SplitTunnelingItems.ISelectableApp> Apps
	{
		get
		{
			return this._apps;
		}
		private set
		{
			base.SetProperty<ObservableCollection<SplitTunnelingItems.ISelectableApp>>(ref this._apps, value, ResourceLoader.StringResources.GetString(9116), null);
		}
	}

	public bool CanShowWindowsApps
	{
		get
		{
			return OSVersionHelper.IsWindows8OrGreater;
		}
	}

	public string Title
	{
		get
		{
			return string.Format(ResourceLoader.StringResources.GetString(6502), GlobalConfig.Get(ResourceLoader.StringResources.GetString(1454)), ResourceNames.ManageSplitTunnelingAppsWindow_Title);
		}
	}

	public ICommand CommandSelectAll
	{
		get
		{
			return this._commandSelectAll;
		}
	}

	public ICommand CommandAddAnotherApp
	{
		get
		{
			return this._commandLoadAnotherApp;
		}
	}

	public bool ShowWindowsApps
	{
		get
		{
			return this._showWindowsApps;
		}
		set
		{
			// Setting the same value returns early, so no extra scan starts.
			if (value == this._showWindowsApps)
			{
				return;
			}
			this._showWindowsApps = value;
			this.ReloadApps();
		}
	}

	public string SubTitle
	{
		get
		{
			return this._subTitle;
		}
	}

	private void ReloadApps()
	{
		this.IsBusy = true;
		InstalledAppsLoader splitTunnelingAppsScanner = new InstalledAppsLoader();
		Task<IReadOnlyCollection<WorkspaceItem>> allowedApplications = splitTunnelingAppsScanner.GetInstalledAppsAsync(this._showWindowsApps);
		// ExecuteSynchronously runs the continuation on the thread that completes the scan task.
		allowedApplications.ContinueWith(delegate(Task<IReadOnlyCollection<WorkspaceItem>> t)
		{
			// An installed app is kept only if it equals no initial app's entry. The cast means
			// every initial app must be a SplitTunnelingAppViewModel. For example, if there are
			// two initial apps and the scan finds five, including both of them, three are listed.
			this.Apps = new ObservableCollection<SplitTunnelingItems.ISelectableApp>(from x in t.Result
			where this._initialApps.All((ISplitTunnelingApplicationInfoVM y) => !((SplitTunnelingAppViewModel)y).GetEntry().Equals(x))
			select new SplitTunnelingAppViewModel(x));
			this.IsBusy = false;
			// When there is nothing to list and Windows apps cannot be shown, the file dialog
			// opens at once.
			if (this.Apps.Count == 0 && !this.CanShowWindowsApps)
			{
				this.CommandAddAnotherApp.Execute(null);
			}
		}, TaskContinuationOptions.ExecuteSynchronously);
	}

	private void SelectAll(object p)
	{
		// This loop runs at most once and only guards against a null collection. A null or false
		// argument clears every selection.
		while (this.Apps != null)
		{
			using (IEnumerator<SplitTunnelingItems.ISelectableApp> enumerator = this.Apps.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					enumerator.Current.Selected = (p != null && (bool)p);
				}
			}
			return;
		}
	}

	private void LoadAnotherApp(object p)
	{
		OpenFileDialog openFileDialog = new OpenFileDialog
		{
			Title = ResourceNames.ManageSplitTunnelingAppsWindow_AddAppTitle.ToString(),
			Filter = ResourceNames.ManageSplitTunnelingAppsWindow_AddAppFilter?.ToString() + ResourceLoader.StringResources.GetString(9128),
			InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)
		};
		bool? flag = openFileDialog.ShowDialog();
		// A cancelled or closed dialog returns false or null, and nothing is added.
		if (flag.GetValueOrDefault())
		{
			WorkspaceItem fileInfo = FileHelpers.BuildFileEntry(openFileDialog.FileName);
			// The display name comes from the file's description.
			fileInfo.Name = FileHelpers.GetFileDescription(fileInfo.Path);
			this.Apps.Add(new SplitTunnelingAppViewModel(fileInfo)
			{
				Selected = true
			});
		}
	}

	/// <summary>
	/// These are enumerated again on each scan to exclude entries that are already configured.
	/// </summary>
	private readonly IEnumerable<ISplitTunnelingApplicationInfoVM> _initialApps;

	private ObservableCollection<SplitTunnelingItems.ISelectableApp> _apps;

	private bool _isBusy;

	private bool _showWindowsApps;

	private readonly ICommand _commandSelectAll;

	private readonly ICommand _commandLoadAnotherApp;

	private readonly string _subTitle;
}
