/*
 * Base view model for one split tunneling app entry: it wraps a WorkspaceItem and exposes its
 * name, path and a display icon. The icon is rebuilt on every read. It comes from the entry's own
 * Icon value when that is set and loads; otherwise it comes from the icon the shell associates
 * with the entry's path.
 */
using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Calmedor.Common;

namespace SplitTunneling
{
    abstract partial class SplitTunnelingAppInfoBase : App.Localization.ObservableViewModel, VpnApp.Theme.Contracts.SettingsPage.ISplitTunnelingApplicationInfoVM
    {
        private bool _showBackground;
        private readonly Projects.WorkspaceItem _settings;

        protected SplitTunnelingAppInfoBase(Projects.WorkspaceItem entry)
        {
            _settings = entry;
        }

        public Projects.WorkspaceItem GetEntry()
        {
            return _settings;
        }

        /// <summary>
        /// ShowBackground becomes true only when the entry's own icon loads; nothing in this class
        /// sets it back to false.
        /// </summary>
        public System.Windows.Media.ImageSource Icon
        {
            get
            {
                ImageSource result = null;
                if (GetEntry().Icon != null)
                {
                    try
                    {
                        result = new System.Windows.Media.Imaging.BitmapImage(GetEntry().Icon);
                        ShowBackground = true;
                    }
                    catch (Exception)
                    {
                        // If the entry's own icon fails to load, the associated file icon is used
                        // instead.
                        result = GetAssociatedIcon();
                    }
                }
                else
                {
                    result = GetAssociatedIcon();
                }

                return result;
            }
        }

        public string AppName
        {
            get { return GetEntry().Name; }
        }

        public string AppPath
        {
            get { return GetEntry().Path; }
        }

        public bool IsSelected { get; set; }

        public bool ShowBackground
        {
            get
            {
                return _showBackground;
            }
            private set
            {
                SetProperty(ref _showBackground, value, "LzimkHkddL");
            }
        }

        private System.Windows.Media.ImageSource GetAssociatedIcon()
        {
            // CreateAssociatedIcon is handed to Try.Catch together with null as the second
            // argument.
            return Try.Catch<BitmapSource>(CreateAssociatedIcon, null);
        }

        private System.Windows.Media.Imaging.BitmapSource CreateAssociatedIcon()
        {
            // ExtractAssociatedIcon throws for a missing file, so this method relies on
            // GetAssociatedIcon to catch that.
            System.Drawing.Icon icon = System.Drawing.Icon.ExtractAssociatedIcon(GetEntry().Path);
            // Converts the native icon handle to a WPF bitmap, covering the icon's full width and
            // height.
            return System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(icon.Handle, new System.Windows.Int32Rect(0, 0, icon.Width, icon.Height), System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
        }
    }
}
