/*
 * Reads attributes on enum members and gives a member's DisplayAttribute name, or its ToString
 * text when the member has no such name.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace EnumExtensions
{
    internal static class EnumExtensions2
    {
        public static string GetDisplayName(this Enum e)
        {
            return e.GetAttribute<DisplayAttribute>()?.Name ?? e.ToString();
        }

        public static TAttribute GetAttribute<TAttribute>(this Enum e)
            where TAttribute : Attribute
        {
            // The value must be a named member, because ToString supplies the field name to look
            // up; inherited attributes are not searched.
            return e.GetType()
                .GetField(e.ToString())
                .GetCustomAttributes(typeof (TAttribute), false)
                .FirstOrDefault() as TAttribute;
        }
    }
}
