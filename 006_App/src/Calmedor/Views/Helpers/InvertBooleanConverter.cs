/*
 * Negates a bound bool in both directions, so a two-way binding returns the original value.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows.Data;

namespace Calmedor.Views.Helpers
{
    [ValueConversion(typeof(bool), typeof(bool))]
    class InvertBooleanConverter : IValueConverter
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The unboxing cast throws for null or non-bool input, so the bound source must always
            // supply a bool.
            return !(bool)value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(bool)value;
        }
    }
}
