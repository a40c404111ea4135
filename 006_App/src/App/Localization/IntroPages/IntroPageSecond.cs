/*
 * Supplies the text and title for a localized intro page, each resolved from a resource name on
 * every property read.
 */
using Calmedor.Localization;

namespace App.Localization.IntroPages
{
    internal class IntroPageSecond : HNVZp0a6R86YSBYFcMR.LocalizedPageBase
    {
public string Text => ResourceNames.IntroPage_Text_4.ToString();

        public string Title => ResourceNames.IntroPage_Title_4.ToString();

        internal static object instance;
    /// <summary>
    /// Both calls are static, so every new instance repeats the resource loader setup and then the
    /// bootstrapper call.
    /// </summary>
    public IntroPageSecond()
    {
        InitializeRuntime();
        InitializeEnvironment();

    }

        internal static void InitializeRuntime() => ResourceStrings.ResourceLoader.gGyVOh70J0();

        internal static void InitializeEnvironment() => fuKAkiYpngMWg9v5ciI.AppBootstrapper.mgMHNk7zsct8G();

        internal static bool IsInstanceNull() => instance == null;

        internal static IntroPageSecond GetInstance() => (IntroPageSecond)instance;
    }
}
