/*
 * Ties the control's visibility to IsActive. Each change starts or stops the progress ring and
 * shows or collapses the whole control.
 */
using System.Windows;
using System.Windows.Controls;

namespace Calmedor.Common.GUI.Controls
{
	public partial class LoadingIndicator
	{
		public static readonly DependencyProperty IsActiveProperty =
			DependencyProperty.Register(nameof(IsActive), typeof(bool), typeof(LoadingIndicator), new UIPropertyMetadata(OnIsActiveChanged));

		public bool IsActive
		{
			get => (bool)GetValue(IsActiveProperty);
			set => SetValue(IsActiveProperty, value);
		}

		public LoadingIndicator()
		{
			InitializeComponent();
			// IsActive defaults to false, which raises no change callback, so the control must
			// start out collapsed explicitly.
			SetVisibility(false);
		}

		private static void OnIsActiveChanged(DependencyObject o, DependencyPropertyChangedEventArgs args)
		{
			((LoadingIndicator)o).SetVisibility((bool)args.NewValue);
		}

		private void SetVisibility(bool visible)
		{
			progressRing.IsActive = visible;

			Visibility = visible
				? Visibility.Visible
				: Visibility.Collapsed;
		}
	}
}
