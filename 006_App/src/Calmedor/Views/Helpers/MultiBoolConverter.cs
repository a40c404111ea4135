/*
 * Combines several bound values with a logical AND for a multi-binding; it works only from source
 * to target.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Data;

namespace Calmedor.Views.Helpers
{
    internal class MultiBoolConverter : IMultiValueConverter
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // An empty array gives false, and any null or non-bool entry counts as false.
            return values.Length != 0 && values.All(o => o is bool && (bool)o);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
