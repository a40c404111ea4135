/*
 * Holds a title and a subtitle, and each get and set method stores or returns its value unchanged.
 */
namespace Notices2
{
	internal class Notice
	{
		private string title;
		private string subtitle;
		
		public string GetTitle()
		{
			return title;
		}
		
		public void SetTitle(string value)
		{
			title = value;
		}
		
		public string GetSubtitle()
		{
			return subtitle;
		}
		
		public void SetSubtitle(string value)
		{
			subtitle = value;
		}
	}
}
