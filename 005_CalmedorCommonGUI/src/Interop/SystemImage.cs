/*
 * Produces WPF Image controls that show the shell icon of a ShellTarget, at small and large size.
 * Each getter builds its image on first read and caches it. Building gets the icon handle through
 * NativeMethods.GetFileInfo, turns it into a GDI+ bitmap and re-encodes it as PNG into a
 * BitmapImage.
 */
namespace Calmedor.Common.GUI.Interop
{
    using System.Drawing.Imaging;
    using System.IO;
    using System.Windows.Controls;
    using System.Windows.Media.Imaging;


    public class SystemImage 
    {
        private readonly ShellModel.ShellTarget _target;

        private Image _small;

        private Image _large;

        internal SystemImage(ShellModel.ShellTarget target)
        {
            _target = target;
        }

        public Image Small 
            => _small ?? (_small = LoadImage(_target, ShellApi.IconFlags.SHGFI_SMALLICON | ShellApi.IconFlags.SHGFI_ICON)); 

        public Image Large 
            => _large ?? (_large = LoadImage(_target, ShellApi.IconFlags.SHGFI_LARGEICON | ShellApi.IconFlags.SHGFI_ICON)); 

        private static Image LoadImage(ShellModel.ShellTarget target, ShellApi.IconFlags flags) {
            var info = default(ShellStructs.ShellFileInfo);

            info.InfoSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf(info);


            NativeMethods.GetFileInfo(target, flags, ref info);


            var bitmap = System.Drawing.Bitmap.FromHicon(info.hIcon);

            // Without an argument, the colour of the bitmap's lower-left pixel becomes
            // transparent.
            bitmap.MakeTransparent();

            return new Image() {
                Source = Pipe(bitmap, ImageFormat.Png)
            };
        }

        private static BitmapImage Pipe(object image, object format)
        {
            using (var stream = new MemoryStream()) 
            {
                ((System.Drawing.Image)image).Save(stream, (ImageFormat)format);

                stream.Position = 0;

                var bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                bitmapImage.StreamSource = stream;
                // OnLoad makes EndInit read the whole stream, so the image stays valid after the
                // using block disposes it; the Position reset above makes that read start at the
                // beginning of the PNG data.
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.EndInit();
                return bitmapImage;
            }
        }
    }
}
