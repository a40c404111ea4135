using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Calmedor.Common.GUI.Controls
{
	/// <summary>
	/// A text box (part txtText, which the views read and subscribe to) with a grey hint shown
	/// while it is empty; Text follows the box both ways, for a view model to bind.
	/// </summary>
	public class WatermarkTextBox : UserControl
	{
		public static readonly DependencyProperty WatermarkProperty =
			DependencyProperty.Register(nameof(Watermark), typeof(string), typeof(WatermarkTextBox), new PropertyMetadata(null, (o, e) => ((WatermarkTextBox)o).hint.Text = (string)e.NewValue));

		public static readonly DependencyProperty TextProperty =
			DependencyProperty.Register(nameof(Text), typeof(string), typeof(WatermarkTextBox), new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (o, e) => ((WatermarkTextBox)o).txtText.Text = (string)e.NewValue));

		private readonly TextBlock hint = WatermarkHint.Create();

		public WatermarkTextBox()
		{
			Content = new Grid { Children = { txtText, hint } };
			txtText.TextChanged += (s, e) =>
			{
				hint.Visibility = WatermarkHint.VisibleWhenEmpty(txtText.Text);
				SetCurrentValue(TextProperty, txtText.Text);
			};
		}

		public TextBox txtText { get; } = new TextBox();

		public string Text
		{
			get => (string)GetValue(TextProperty);
			set => SetValue(TextProperty, value);
		}

		public string Watermark
		{
			get => (string)GetValue(WatermarkProperty);
			set => SetValue(WatermarkProperty, value);
		}

		/// <summary>Focus given to the control goes on to the text box.</summary>
		protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
		{
			base.OnGotKeyboardFocus(e);
			if (Equals(e.NewFocus, this)) txtText.Focus();
		}
	}

	/// <summary>
	/// A password box (part PasswordBox, which the views read, subscribe to and pass to commands)
	/// with a grey hint shown while it is empty.
	/// </summary>
	public class WatermarkPasswordBox : UserControl
	{
		public static readonly DependencyProperty WatermarkProperty =
			DependencyProperty.Register(nameof(Watermark), typeof(string), typeof(WatermarkPasswordBox), new PropertyMetadata(null, (o, e) => ((WatermarkPasswordBox)o).hint.Text = (string)e.NewValue));

		private readonly TextBlock hint = WatermarkHint.Create();

		public WatermarkPasswordBox()
		{
			Content = new Grid { Children = { PasswordBox, hint } };
			PasswordBox.PasswordChanged += (s, e) => hint.Visibility = WatermarkHint.VisibleWhenEmpty(PasswordBox.Password);
		}

		public PasswordBox PasswordBox { get; } = new PasswordBox();

		public string Watermark
		{
			get => (string)GetValue(WatermarkProperty);
			set => SetValue(WatermarkProperty, value);
		}

		protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
		{
			base.OnGotKeyboardFocus(e);
			if (Equals(e.NewFocus, this)) PasswordBox.Focus();
		}
	}

	internal static class WatermarkHint
	{
		/// <summary>The hint lies over the box and lets clicks through to it.</summary>
		internal static TextBlock Create() => new TextBlock
		{
			IsHitTestVisible = false,
			Opacity = 0.5,
			Margin = new Thickness(4, 2, 4, 2),
			VerticalAlignment = VerticalAlignment.Center
		};

		internal static Visibility VisibleWhenEmpty(string text) =>
			string.IsNullOrEmpty(text) ? Visibility.Visible : Visibility.Collapsed;
	}
}
