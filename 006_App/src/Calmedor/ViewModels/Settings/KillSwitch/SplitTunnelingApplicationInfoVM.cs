/*
 * Wraps an application entry for a selectable list and exposes its icon as a WPF image. The Icon
 * getter first loads AppInfo.Icon as a bitmap. If that is null or throws, it extracts the icon
 * associated with the file at AppInfo.Path instead. Only the first route turns ShowBackground on,
 * and the image is rebuilt on every read.
 */
using System;
using System.Runtime.CompilerServices;
using Calmedor.Common;
using System.Drawing;
using System.Windows.Media.Imaging;
using ImageSource = System.Windows.Media.ImageSource;

namespace Calmedor.ViewModels.Settings.KillSwitch
{
    class SplitTunnelingApplicationInfoVM : ViewModelBase
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public SplitTunnelingApplicationInfoVM(ProjectEntry appInfo)
        {
            AppInfo = appInfo;
        }

        public ProjectEntry AppInfo { [MethodImpl(MethodImplOptions.NoInlining)] get; }

        public ImageSource Icon
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                // A null Icon skips straight to extraction from the file path.
                if (AppInfo.Icon != null)
                {
                    try
                    {
                        var img = new BitmapImage(AppInfo.Icon);
                        // Set only after the bitmap constructor succeeded; SetProperty raises the
                        // change so bound views update. Nothing sets it back to false.
                        ShowBackground = true;
                        return img;
                    }
                    catch (Exception)
                    {
                        return LoadAndCreateBitmap();
                    }
                }

                return LoadAndCreateBitmap();
            }
        }

        /// <summary>
        /// A plain field store with no SetProperty call, so reading and writing it raises no change
        /// notification.
        /// </summary>
        public bool IsSelected
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _isSelected; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { _isSelected = value; }
        }

        public bool ShowBackground
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => _showBackground;
            [MethodImpl(MethodImplOptions.NoInlining)]
            private set => SetProperty(ref _showBackground, value);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private ImageSource LoadAndCreateBitmap()
        {
            // Extraction failures go through Try.Catch with null as its second argument, so they
            // do not escape the Icon getter.
            return Try.Catch(() => CreateBitmap(), null);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private BitmapSource CreateBitmap()
        {
            Icon icon;
            icon = System.Drawing.Icon.ExtractAssociatedIcon(AppInfo.Path);

            // The source rectangle spans the whole icon; for example, a 32x32 icon gives
            // Int32Rect(0, 0, 32, 32).
            return System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
                icon.Handle,
                new System.Windows.Int32Rect(0, 0, icon.Width, icon.Height),
                BitmapSizeOptions.FromEmptyOptions());
        }

        private bool _showBackground;
        private bool _isSelected;
    }
}
