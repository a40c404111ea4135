/*
 * Backs the quick-connect dialog for one network node opened from the multihop view. It fixes the
 * dialog's look through the base-class overrides: opaque title colours, a width of 380 and a
 * height that follows the content. CustomServer and the Connect command both go through the node's
 * NetworkInfo, so an address typed into the dialog is the one the connect call reads.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using App.Geo;
using App.ServerEntries;
using App.Servers;
using DialogWindows;
using Calmedor.Localization;
using NetworkTree;

internal class QuickConnectViewModel : DialogWindowBase, IServerEntryVM {
    private readonly ILocationItemViewModel location;
    private readonly IServerListVM parent;
    private readonly Brush titleBackground;
    private readonly Brush titleForeground;
    private readonly Brush closeButtonColor;
    private readonly int windowWidth;

    /// <summary>
    /// Connect closes the dialog, returns to the main page and connects the location (the
    /// custom address when the location is the custom entry).
    /// </summary>
    public QuickConnectViewModel(NetworkNode location, MultihopLocations.MultihopViewModel parent) : base(parent.Context) {
        // The node is stored under the interface type; CustomServer casts it back to NetworkNode
        // to reach NetworkInfo.
        this.location = location;
        this.parent = parent;
        titleBackground = new SolidColorBrush(Color.FromArgb(255, 248, 251, 252));
        titleForeground = new SolidColorBrush(Colors.Black);
        closeButtonColor = new SolidColorBrush(Color.FromArgb(255, 192, 192, 192));
        windowWidth = 380;
        // The command parameter must be the dialog Window. Setting DialogResult closes it, then
        // the main page is shown, and only after that is the connection awaited.
        CommandConnect = new App.Commands.RelayCommand(async o => {
            ((Window)o).DialogResult = false;
            parent.NavigationVM.CommandMain.Execute(null);
            await parent.BaseWindowVM.MainFormVM.TryConnectToServerAsync(location.NetworkInfo, true);
        });
    }

    /// <summary>
    /// Reads and writes the server address on the node's NetworkInfo, the same property the Connect
    /// command passes on.
    /// </summary>
    public string CustomServer {
        get { return ((NetworkNode)location).NetworkInfo.ServerAddress; }
        set { ((NetworkNode)location).NetworkInfo.ServerAddress = value; }
    }

    public ILocationItemViewModel Location { get { return location; } }
    public IServerListVM Parent { get { return parent; } }

    #region ICommands

    public ICommand CommandConnect { get; }

    #endregion

    #region UI Members

    public override string Title { get { return ResourceNames.UI_Tray_Quick_connect.ToString(); } }

    public override Brush TitleBackground { get { return titleBackground; } }

    public override Brush TitleForeground { get { return titleForeground; } }

    public override Brush CloseButtonColor { get { return closeButtonColor; } }

    public override int WindowWidth { get { return windowWidth; } }

    /// <summary>
    /// Only the height follows the content, so the width stays at WindowWidth.
    /// </summary>
    public override SizeToContent? SizeToContent { get { return System.Windows.SizeToContent.Height; } }

    #endregion
}
