/*
 * Adapts the static XamlLocalization to the ILanguageProvider interface by listing culture names
 * and forwarding language choices. The constructor loads the languages and subscribes to property
 * changes on XamlLocalization.Dynamic. It raises languageChanged for each change whose property
 * name is null.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;

using Calmedor.Common.Localization;

namespace LanguageSwitching
{
	internal class LanguageSwitcher : Localization.ILanguageProvider
	{
		private EventHandler languageChanged;

		public string[] Languages => XamlLocalization.Languages.Select(culture => culture.Name).ToArray();

		public void SetLanguage(string language)
		{
			XamlLocalization.Set(language);
		}

		public void AddLanguageChanged(EventHandler handler)
		{
			EventHandler current = languageChanged;
			EventHandler previous;
			do
			{
				previous = current;
				EventHandler combined = (EventHandler)Delegate.Combine(previous, handler);
				// Stores the combined list only if the field still holds previous. If another
				// thread changed it meanwhile, the loop retries with the newer value.
				current = Interlocked.CompareExchange(ref languageChanged, combined, previous);
			}
			while (current != previous);
		}

		public void RemoveLanguageChanged(EventHandler handler)
		{
			EventHandler current = languageChanged;
			EventHandler previous;
			do
			{
				previous = current;
				EventHandler reduced = (EventHandler)Delegate.Remove(previous, handler);
				current = Interlocked.CompareExchange(ref languageChanged, reduced, previous);
			}
			while (current != previous);
		}

		public LanguageSwitcher()
		{
			XamlLocalization.InitLanguages(typeof(XamlLocalization).Assembly);
			XamlLocalization.Dynamic.PropertyChanged += delegate(object sender, PropertyChangedEventArgs args)
			{
				// A null property name means every property changed, which is treated as a
				// language switch.
				if (args.PropertyName == null)
				{
					// Reading the field into a local once keeps a concurrent removal from nulling
					// it between the check and the call.
					EventHandler handler = languageChanged;
					if (handler != null)
					{
						handler(this, EventArgs.Empty);
					}
				}
			};
		}
	}
}
