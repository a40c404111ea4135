/*
 * Supplies the text and title for another localized intro page from resource names, and a static
 * helper returns the raw title resource name rather than its string.
 */
using Calmedor.Localization;

namespace UGtrLgBxTtnwTP9heLe
{
    internal class IntroPageFirst : HNVZp0a6R86YSBYFcMR.LocalizedPageBase
    {
public string Text => ResourceNames.IntroPage_Text_3.ToString();

        public string Title => ResourceNames.IntroPage_Title_3.ToString();

        internal static object instance;
    /// <summary>
    /// Each construction repeats the static resource loader setup and then the bootstrapper call,
    /// in that order.
    /// </summary>
    public IntroPageFirst()
    {
        InitializeRuntime();
        fuKAkiYpngMWg9v5ciI.AppBootstrapper.mgMHNk7zsct8G();

    }

        internal static object GetTitleResource() => ResourceNames.IntroPage_Title_3;

        internal static void InitializeRuntime() => ResourceStrings.ResourceLoader.gGyVOh70J0();

        internal static bool IsInstanceNull() => instance == null;

        internal static IntroPageFirst GetInstance() => (IntroPageFirst)instance;
    }
}
