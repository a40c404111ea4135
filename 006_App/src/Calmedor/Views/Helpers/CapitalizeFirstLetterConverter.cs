/*
 * Turns a bound value into display text by passing it, cast to string, through the Capitalize
 * extension; conversion runs one way only.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows.Data;
using VSEaOQHrXAYKuvcbRYr;

namespace Calmedor.Views.Helpers
{
    class CapitalizeFirstLetterConverter : IValueConverter
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A value that is not a string reaches Capitalize as null through the as cast.
            return (value as string).Capitalize();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
