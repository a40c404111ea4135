/*
 * Exposes enum values to a binding as their integer values, and turns integers back into enum
 * members using the enum type given as the converter parameter.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows.Data;

namespace Calmedor.Views.Helpers
{
    internal class EnumToIntConverter : IValueConverter
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is Enum)
            {
                return System.Convert.ToInt32(value);
            }
            return value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Both conditions must hold to convert back. For example, 2 with parameter
            // typeof(DayOfWeek) yields Tuesday, while 2 with no parameter is returned unchanged.
            if (value is int && parameter is Type)
            {
                return Enum.ToObject((Type)parameter, value);
            }
            return value;
        }
    }
}
