using App.Localization;
using App.Navigation.Context;
using System;
using System.Runtime.CompilerServices;
using System.Windows;

namespace App.Localization.Components
{
  internal abstract class LocalizedComponent : ObservableViewModel, IDisposable
  {
    private readonly IClientServices context;

    /// <summary>
    /// Initializes a new instance of the <see cref="LocalizedComponent"/> class.
    /// </summary>
    protected LocalizedComponent(IClientServices context)
      : base()
    {
      if (context == null)
      {
        throw new ArgumentNullException(nameof(context));
      }

      this.context = context;

      // The localization service keeps a reference to this handler until Dispose removes it, so an
      // undisposed instance is never released.
      Context.GetLocalization().AddLanguageChanged(this.OnLanguageChanged);
    }

    public IClientServices Context
    {
      get => context;
    }

    /// <summary>
    /// Occurs when [language changed].
    /// </summary>
    protected virtual void OnLanguageChanged(object sender, EventArgs e)
    {
      // empty
    }

    /// <summary>
    /// Disposes the specified disposing.
    /// </summary>
    /// <param name="disposing">
    /// if set to <c>true</c> [disposing].
    /// </param>
    protected virtual void Dispose(bool disposing)
    {
      // The handler is only removed on explicit disposal, since during finalization the context
      // may already be gone.
      if (disposing)
      {
        Context.GetLocalization().RemoveLanguageChanged(this.OnLanguageChanged);
      }
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }
  }
}
