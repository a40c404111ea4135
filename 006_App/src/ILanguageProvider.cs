/*
 * Lists supported languages, applies one by name, and adds or removes language-change handlers.
 */
using System;

interface ILanguageProvider
{
    /// <summary>Supported languages.</summary>
    string[] Languages { get; }
    void ApplyLanguage(string language);
    void AddLanguageChanged(EventHandler handler);
    void RemoveLanguageChanged(EventHandler handler);
}
