/*
 * Exposes the third intro page's title and text as strings of matching resource names.
 */
using Calmedor.Localization;

internal class IntroPageThreeContent : IntroItem
{
    public string Text
    {
        get { return ResourceNames.IntroPage_Text_3.ToString(); }
    }

    public string Title
    {
        get { return ResourceNames.IntroPage_Title_3.ToString(); }
    }
}
