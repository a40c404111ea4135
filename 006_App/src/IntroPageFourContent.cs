/*
 * Exposes the fourth intro page's title and text as strings of matching resource names.
 */
using Calmedor.Localization;

internal class IntroPageFourContent : IntroItem
{
    public string Text
    {
        get { return ResourceNames.IntroPage_Text_4.ToString(); }
    }

    public string Title
    {
        get { return ResourceNames.IntroPage_Title_4.ToString(); }
    }
}
