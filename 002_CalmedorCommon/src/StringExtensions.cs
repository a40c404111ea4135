/*
 * Adds a string helper that replaces only the first ordinal occurrence of a substring.
 */
using System;

namespace Calmedor.Common
{
    public static class StringExtensions
    {
        public static string ReplaceFirst(this string text, string search, string replace) {
            if (text == null) throw new ArgumentNullException(@"text");

            // Ordinal match compares characters exactly, with no culture rules; an empty search
            // matches at 0, so replace is prepended.
            var pos = text.IndexOf(search, StringComparison.Ordinal);
            if (pos < 0) {
                return text;
            }
            // For example "aXbX".ReplaceFirst("X", "Y") finds pos 1 and returns "a" + "Y" + "bX",
            // which is "aYbX".
            return text.Substring(0, pos) + replace + text.Substring(pos + search.Length);
        }
    }
}
