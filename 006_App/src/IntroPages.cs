/*
 * Four intro page classes implement IIntroItem, each returning as strings the title and text
 * resource names bearing its number, one to four. Each getter converts its resource name on every
 * read rather than storing the result.
 */
using Calmedor.Localization;
using IntroItems;

internal class IntroPageOne : IIntroItem
{
	public string Text { get { return ResourceNames.IntroPage_Text_1.ToString(); } }
	public string Title { get { return ResourceNames.IntroPage_Title_1.ToString(); } }
}

internal class IntroPageTwo : IIntroItem
{
	public string Text { get { return ResourceNames.IntroPage_Text_2.ToString(); } }
	public string Title { get { return ResourceNames.IntroPage_Title_2.ToString(); } }
}

internal class IntroPageThree : IIntroItem
{
	public string Text { get { return ResourceNames.IntroPage_Text_3.ToString(); } }
	public string Title { get { return ResourceNames.IntroPage_Title_3.ToString(); } }
}

internal class IntroPageFour : IIntroItem
{
	public string Text { get { return ResourceNames.IntroPage_Text_4.ToString(); } }
	public string Title { get { return ResourceNames.IntroPage_Title_4.ToString(); } }
}
