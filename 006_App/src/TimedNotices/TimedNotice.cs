/*
 * Notice with a fixed title and a StateChanged event for subscribers. StartAutoHideTimer creates a
 * new DispatcherTimer on each call. On its first tick the timer stops itself and raises
 * StateChanged once with a true flag, so each call fires exactly once after the given delay, five
 * seconds by default.
 */
using System;
using System.Windows.Threading;
using NoticeEvents;
using Notices;

namespace TimedNotices
{
	internal partial class TimedNotice : Notice
	{
		private readonly string title;

		public event EventHandler<NoticeEventArgs> StateChanged;

		/// <summary>The title identifies the notice, so one is not shown twice.</summary>
		public TimedNotice(string title, App.Navigation.Context.IClientServices context) : base(context)
		{
			this.title = title;
		}

		public string Title
		{
			get
			{
				return title;
			}
		}

		public void StartAutoHideTimer(double seconds = 5.0)
		{
			DispatcherTimer timer = new DispatcherTimer
			{
				Interval = TimeSpan.FromSeconds(seconds)
			};
			timer.Tick += delegate
			{
				timer.Stop();
				RaiseVisibilityChanged(isVisible: true);
			};
			timer.Start();
		}

		private void RaiseVisibilityChanged(bool isVisible)
		{
			this.StateChanged?.Invoke(this, new NoticeEventArgs(isVisible));
		}

		private void DismissWarnings(object state)
		{
			RaiseVisibilityChanged(isVisible: false);
		}
	}
}
