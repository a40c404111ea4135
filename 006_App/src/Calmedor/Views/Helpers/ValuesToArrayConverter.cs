using System;
using System.Globalization;
using System.Windows.Data;

namespace Calmedor.Views.Helpers
{
    /// <summary>
    /// Hands the bound values on as one object array, for a command that takes several inputs
    /// (the set-credentials command takes its two password boxes this way).
    /// </summary>
    internal class ValuesToArrayConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // The binding reuses its array, so the command gets a copy.
            return values.Clone();
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
