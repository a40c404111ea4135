/*
 * Shows a bound bitmap in grayscale for one-way binding; input that is not a bitmap gives null.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace Calmedor.Views.Helpers
{
    class GrayScaleImageConverter : IValueConverter
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            BitmapSource bitmapSource = value as BitmapSource;
            BitmapSource result;
            // A null or non-BitmapSource value yields null rather than an exception, so an unset
            // image binding shows nothing.
            if (bitmapSource == null)
            {
                result = null;
            }
            else
            {
                // The source is re-encoded as single-channel 32-bit float gray. This format needs
                // no palette and has no alpha channel, so source transparency is not kept.
                result = new FormatConvertedBitmap(bitmapSource, System.Windows.Media.PixelFormats.Gray32Float, null, 0.0);
            }
            return result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
