/*
 * Pairs an enum value with a display text for binding: the text comes from a localization lookup
 * when a key prefix is given, or else from the enum's display name, and bindings re-read it on
 * language changes.
 */
using System;
using App.Localization;
using EnumExtensions;
using Calmedor.Common.Localization;
using StartupBootstrap;

namespace EnumDisplay
{
	/// <summary>
	/// A pure data class which carries an <see cref="Enum"/> and a designated <see cref="Description"/>. Noted that it implements object.ToString()
	/// which returns the description.
	/// </summary>
	internal class EnumValueDisplay : ObservableViewModel
	{
		#region central member
		private readonly object descriptionKey;
		private readonly Enum value;
		#endregion central member

		#region Constructor
		public EnumValueDisplay(Enum e, string key)
		{
			this.descriptionKey = key;
			this.value = e;
			// Only keyed instances subscribe, since text without a key never depends on the
			// language.
			if (null != key)
			{
				StartupApplication.GetAppHost().GetLocalization().AddLanguageChanged(this.LanguageChanged);
			}
		}
		#endregion constructor

		#region members
		private void LanguageChanged(object sender, EventArgs eventArgs)
		{
			RaisePropertyChanged("Description");
		}

		public string Description
		{
			get
			{
				if (null != this.descriptionKey)
				{
					// With key Color and value Red this looks up Color_Red, and a null result
					// falls through to the display name.
					var value = XamlLocalization.Dynamic[$"{this.descriptionKey}_{this.Value}"];
					if (null != value) return value;
				}
				return EnumExtensions2.GetDisplayName(this.Value);
			}
		}

		public Enum Value
		{
			get { return this.value; }
		}

		public override string ToString()
		{
			return Description ?? Value.ToString();
		}
		#endregion members
	}
}
