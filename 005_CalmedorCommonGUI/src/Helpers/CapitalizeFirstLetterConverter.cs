/*
 * WPF converter that upper-cases the first character of a bound string; non-string values become
 * null through the "as" cast and come back null.
 */
namespace Calmedor.Common.GUI.Helpers
{
    using System;
    using System.Globalization;
    using System.Windows.Data;
    using TextCasing;
    
    
    public class CapitalizeFirstLetterConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) 
        {
            return StringHelper.CapitalizeFirstLetter(value as string);  
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) 
        {
            // Binding back to the source is not supported.
            throw new NotSupportedException(); 
        } 
    }
}
