using System.Windows;
using System.Windows.Controls;

namespace Calmedor.Common.GUI.Controls
{
	/// <summary>
	/// Busy indicator named by LoadingIndicator and EmbeddedBrowser: an indeterminate bar that runs
	/// and shows only while IsActive is true.
	/// </summary>
	public class ProgressRing : ProgressBar
	{
		public static readonly DependencyProperty IsActiveProperty =
			DependencyProperty.Register(nameof(IsActive), typeof(bool), typeof(ProgressRing), new PropertyMetadata(false, OnIsActiveChanged));

		public ProgressRing()
		{
			Height = 4;
			Visibility = Visibility.Collapsed;
		}

		public bool IsActive
		{
			get => (bool)GetValue(IsActiveProperty);
			set => SetValue(IsActiveProperty, value);
		}

		private static void OnIsActiveChanged(DependencyObject o, DependencyPropertyChangedEventArgs args)
		{
			var ring = (ProgressRing)o;
			var active = (bool)args.NewValue;
			ring.IsIndeterminate = active;
			ring.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
		}
	}
}
