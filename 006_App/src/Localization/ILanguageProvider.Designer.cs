namespace Localization {
    using System;

    internal interface ILanguageProvider {
        string[] Languages { get; }

        void SelectLanguage(string language);
        void AddLanguageChanged(EventHandler handler);
        void RemoveLanguageChanged(EventHandler handler);
    }
}
