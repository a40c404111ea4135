/*
 * Holds the mutable state of one view: a ViewStage, a page name and four flags. Every value is
 * read and written through a plain get/set pair that stores the argument unchecked, so callers may
 * set them in any order.
 */
using evRAmeoPnAJBcPoMJQt;

namespace App.Sessions
{
	internal class ViewSession
	{
		private ViewStage stage;

		private string pageName;

		private bool enabled;

		private bool visible;

		private bool ready;

		private bool locked;

		public ViewSession()
		{
			// pageName stays null and all four flags false until a caller sets them.
			SetStage(default(ViewStage));
		}

		public ViewStage GetStage()
		{
			return stage;
		}

		public void SetStage(ViewStage value)
		{
			stage = value;
		}

		public string GetPageName()
		{
			return pageName;
		}

		public void SetPageName(string value)
		{
			pageName = value;
		}

		public bool GetEnabled()
		{
			return enabled;
		}

		public void SetEnabled(bool value)
		{
			enabled = value;
		}

		public bool GetVisible()
		{
			return visible;
		}

		public void SetVisible(bool value)
		{
			visible = value;
		}

		public bool GetReady()
		{
			return ready;
		}

		public void SetReady(bool value)
		{
			ready = value;
		}

		public bool GetLocked()
		{
			return locked;
		}

		public void SetLocked(bool value)
		{
			locked = value;
		}
	}
}
