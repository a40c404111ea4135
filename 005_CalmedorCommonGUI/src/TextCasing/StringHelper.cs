/*
 * Upper-cases the first character with the current culture, e.g. "hello" to "Hello"; null and ""
 * come back unchanged, and non-string input throws InvalidCastException.
 */
namespace TextCasing
{
    internal static class StringHelper
    {
        public static string CapitalizeFirstLetter(object value)
        {
            if (string.IsNullOrEmpty((string)value))
            {
                return (string)value;
            }

            char[] chars = ((string)value).ToCharArray();

            chars[0] = char.ToUpper(chars[0]);

            return new string(chars);
        }
    }
}
