/*
 * Wraps an enum value with a display text for binding. When a prefix is given, the text is looked
 * up in the dynamic localization table, and the enum's own description is the fallback. A prefixed
 * instance also listens for language changes and raises a property change for Description, so
 * bound views read the text again.
 */
using System;
using System.Windows.Controls;
using Calmedor.Common.GUI;
using Calmedor.Common.Localization;

namespace EnumDisplay
{
    internal class LocalizedEnum : NpcObject
    {
        private readonly string _localizationPrefix;

        public LocalizedEnum(Enum e, string prefix)
        {
            _localizationPrefix = prefix;
            Value = e;
            // Only a prefixed instance can get localized text, so only it subscribes to language
            // changes.
            if (prefix != null)
                XamlLocalization.LocalizationChanged += XamlLocalization_LocalizationChanged;
        }

        void XamlLocalization_LocalizationChanged(object sender, EventArgs e)
        {
            RaisePropertyChanged(nameof(Description));
        }

        public string Description
        {
            get
            {
                if (_localizationPrefix != null)
                {
                    // The key joins the prefix and the enum member name; for example, prefix
                    // "Color" and value Red give "Color.Red".
                    var description = XamlLocalization.Dynamic[_localizationPrefix + "." + Value];
                    if (description != null)
                        return ((string)description);
                }
                // Used when there is no prefix or the key has no entry.
                return EnumHelper.GetDescription(Value);
            }
        }

        public Enum Value { get; }

        public override string ToString()
        {
            return Description ?? Value.ToString();
        }
    }
}
