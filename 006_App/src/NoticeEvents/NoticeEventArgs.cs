/*
 * Carries one boolean flag for a notice's state-change event.
 */
namespace NoticeEvents
{
	internal class NoticeEventArgs
	{
		private readonly bool isWarning;

		public NoticeEventArgs(bool isWarning)
		{
			this.isWarning = isWarning;
		}

		public bool IsWarning
		{
			get
			{
				return isWarning;
			}
		}
	}
}
