using Calmedor.Common.Localization;

namespace Resources
{
    /// <summary>
    /// The typed string table the locations page takes its dialog captions from; each caption is a
    /// key of the language dictionary (Localization/Languages/en-US.xaml in Calmedor.Common).
    /// </summary>
    internal static class Strings
    {
        internal static string LOCATIONS_UPGRADE_HEADER => XamlLocalization.Dynamic[nameof(LOCATIONS_UPGRADE_HEADER)];

        internal static string MAIN_BUTTONCONTEXT_BOOKMARKS_HEADER => XamlLocalization.Dynamic[nameof(MAIN_BUTTONCONTEXT_BOOKMARKS_HEADER)];
    }
}
