using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Calmedor.Common.GUI.Controls.Quicoly;

namespace Calmedor.Views.Custom.Quicoly
{
	/// <summary>
	/// A text box that lists, under it, what its Provider suggests for the text typed; a suggestion
	/// picked with the mouse or with Enter becomes SelectedItem (bound both ways by default).
	/// </summary>
	public class AutoCompleteTextBox : UserControl
	{
		public static readonly DependencyProperty SelectedItemProperty = DependencyProperty.Register(
			nameof(SelectedItem), typeof(object), typeof(AutoCompleteTextBox),
			new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

		private readonly TextBox text = new TextBox();
		private readonly ListBox list = new ListBox { DisplayMemberPath = "Name" };
		private readonly Popup popup = new Popup { StaysOpen = false };

		public AutoCompleteTextBox()
		{
			popup.PlacementTarget = text;
			popup.Child = list;
			Content = new Grid { Children = { text, popup } };
			text.TextChanged += (s, e) => ShowSuggestions();
			text.PreviewKeyDown += OnTextKeyDown;
			list.PreviewMouseLeftButtonUp += (s, e) => Pick();
			list.KeyDown += (s, e) => { if (e.Key == Key.Enter) Pick(); };
		}

		/// <summary>Where the suggestions come from; none are shown while it is null.</summary>
		public ISuggestionProvider Provider { get; set; }

		public object SelectedItem
		{
			get => GetValue(SelectedItemProperty);
			set => SetValue(SelectedItemProperty, value);
		}

		private void ShowSuggestions()
		{
			var items = Provider?.GetSuggestions(text.Text)?.Cast<object>().ToList();
			list.ItemsSource = items;
			popup.Width = text.ActualWidth;
			popup.IsOpen = items != null && items.Count > 0;
		}

		private void OnTextKeyDown(object sender, KeyEventArgs e)
		{
			if (!popup.IsOpen)
				return;
			if (e.Key == Key.Down)
			{
				list.SelectedIndex = 0;
				((UIElement)list.ItemContainerGenerator.ContainerFromIndex(0))?.Focus();
				e.Handled = true;
			}
			else if (e.Key == Key.Escape)
			{
				popup.IsOpen = false;
			}
			else if (e.Key == Key.Enter)
			{
				if (list.SelectedIndex < 0)
					list.SelectedIndex = 0;
				Pick();
				e.Handled = true;
			}
		}

		private void Pick()
		{
			var item = list.SelectedItem;
			if (item == null)
				return;
			popup.IsOpen = false;
			SelectedItem = item;
		}
	}
}
