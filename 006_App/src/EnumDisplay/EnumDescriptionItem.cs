/*
 * Pairs an enum value with display text, looked up in localized resources by a prefixed key when a
 * prefix is given, otherwise formatted from the enum name.
 */
using Calmedor.Common.GUI;
using Calmedor.Common.Localization;
using System;

namespace EnumDisplay
{
    internal class EnumDescriptionItem : ViewModelBase
    {
        readonly object _value;
        readonly Enum _enum;

        public EnumDescriptionItem (Enum e, string i)
        {
            this._value = i;

            // Only prefixed items have localized text, so only they refresh Description when the
            // language changes.
            if (i != null)
                AppContextProvider.GetHost ().GetLanguageProvider ().AddLanguageChanged ((s, a) => this.RaisePropertyChanged ("Description"));

            this._enum = e;
        }

        public String Description
        {
            get
            {
                if (this._value != null)
                    return XamlLocalization.Dynamic [this._value + "ListItem" + this.Value?.ToString ()] ?? EnumNameFormatter.Format (this.Value);

                return EnumNameFormatter.Format (this.Value);
            }
        }

        public Enum Value { get { return this._enum; } }

        public override string ToString ()
        {
            return this.Description ?? this.Value.ToString ();
        }
    }
}
