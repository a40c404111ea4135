/*
 * Maps a bound bool to a WPF Visibility and back; the converter parameter chooses whether false
 * hides the element but keeps its layout space, or collapses it.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Data;

namespace Calmedor.Views.Helpers
{
    sealed class BooleanToVisibilityConverter : IValueConverter
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            bool flag = false;
            bool flag2 = value is bool;
            if (flag2)
            {
                flag = (bool)value;
            }
            // Collapsed is the default for false. Only a boxed true parameter switches it to
            // Hidden, so a string parameter such as "True" written in XAML leaves it Collapsed.
            Visibility visibility = Visibility.Collapsed;
            bool flag3 = parameter is bool;
            if (flag3)
            {
                bool flag4 = (bool)parameter;
                if (flag4)
                {
                    visibility = Visibility.Hidden;
                }
            }
            Visibility result;
            if (flag)
            {
                result = Visibility.Visible;
            }
            else
            {
                result = visibility;
            }
            return result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null, a value of another type, and every Visibility other than Visible convert back
            // to false.
            return (value as Visibility?) == Visibility.Visible;
        }
    }
}
