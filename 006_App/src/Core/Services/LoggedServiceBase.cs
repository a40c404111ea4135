#region

using Calmedor.Common.Logging;
using App.Logging;
using App.Navigation.Context;

#endregion

// ReSharper disable once CheckNamespace
namespace Core.Services;

/// <summary>
///     Provides access to the application's domain context and logger.
/// </summary>
internal abstract class LoggedServiceBase
{
  /// <summary>
  ///     The application's domain context.
  /// </summary>
  private readonly IClientServices mDomainContext;

  /// <summary>
  ///     The logger for this service.
  /// </summary>
  private readonly ILogger mLogger;

  /// <summary>
  ///     Initializes a new instance of the <see cref="Core.Services.LoggedServiceBase" /> class.
  /// </summary>
  /// <param name="appContext">
  ///     The application's domain context.
  /// </param>
  /// <param name="categoryName">The category name.</param>
  protected LoggedServiceBase(IClientServices appContext, string categoryName)
  {
    // The context is stored before the category check, so it is available even when no logger is
    // created.
    mDomainContext = appContext;
    // With a null or empty category name no logger is created and GetLogger returns null.
    if (string.IsNullOrEmpty(categoryName))
      return;

    ILogger o = LoggerFactory.Get(categoryName);
    ((ILogConfiguration)o).AppContext = appContext;
    mLogger = o;
  }

  /// <summary>
  ///     Gets the application's domain context.
  /// </summary>
  protected IClientServices GetAppContext()
  {
    return mDomainContext;
  }

  /// <summary>
  ///     Gets the logger for this service.
  /// </summary>
  protected ILogger GetLogger()
  {
    return mLogger;
  }
}
