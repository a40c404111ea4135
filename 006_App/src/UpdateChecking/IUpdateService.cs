/*
 * Declares an update service that shows update prompts and exposes busy and update-available
 * flags. It also raises events when a check completes or when countries are updated.
 */
using System;
using System.Windows;

namespace UpdateChecking
{
    using UpdatePrompts;

    internal interface IUpdateService
    {
        void ShowUpdatePrompt(bool force, Window owner, UpdatePromptCaller caller = null);

        bool IsBusy { get; }

        bool UpdateAvailable { get; }

        event EventHandler CheckCompleted;
        event EventHandler CountriesUpdated;
    }
}
