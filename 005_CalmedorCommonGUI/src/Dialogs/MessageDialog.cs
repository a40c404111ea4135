using System.Windows;
using System.Windows.Controls;
using Calmedor.Common.Localization;

namespace Calmedor.Localization
{
	/// <summary>
	/// The GUI's message box, in the namespace all its callers import. Localized texts are
	/// ResourceNames, read at the moment the box opens. Custom Yes/No captions need a window of
	/// its own; every other box is the system one.
	/// </summary>
	public static class MessageDialog
	{
		public static MessageBoxResult Show(Window owner, string text, string caption, MessageBoxButton buttons, MessageBoxImage image)
		{
			return owner == null
				? MessageBox.Show(text, caption, buttons, image)
				: MessageBox.Show(owner, text, caption, buttons, image);
		}

		public static MessageBoxResult Show(Window owner, ResourceName text, ResourceName caption, MessageBoxButton buttons, MessageBoxImage image)
		{
			return Show(owner, text.ToString(), caption.ToString(), buttons, image);
		}

		public static MessageBoxResult Show(ResourceName text, ResourceName caption, MessageBoxButton buttons, MessageBoxImage image)
		{
			return Show(null, text, caption, buttons, image);
		}

		public static MessageBoxResult ShowLocalized(ResourceName text, ResourceName caption, MessageBoxButton buttons, MessageBoxImage image)
		{
			return Show(text, caption, buttons, image);
		}

		public static MessageBoxResult ShowLocalizedDialog(Window owner, ResourceName text, ResourceName caption, MessageBoxButton buttons, MessageBoxImage image,
			bool doNotSetOwner, ResourceName yesButtonCaption, ResourceName noButtonCaption)
		{
			return ShowCustom(owner, text, caption, buttons, image, doNotSetOwner, yesButtonCaption, noButtonCaption);
		}

		/// <summary>
		/// Like Show, with captions for the Yes and No buttons when they are given; doNotSetOwner
		/// opens the box without an owner window.
		/// </summary>
		public static MessageBoxResult ShowCustom(Window owner, ResourceName text, ResourceName caption, MessageBoxButton buttons, MessageBoxImage image,
			bool doNotSetOwner, ResourceName yesButtonCaption, ResourceName noButtonCaption)
		{
			if (doNotSetOwner)
			{
				owner = null;
			}

			if (yesButtonCaption == null && noButtonCaption == null)
			{
				return Show(owner, text, caption, buttons, image);
			}

			return ShowWithCaptions(owner, text.ToString(), caption.ToString(), buttons,
				yesButtonCaption?.ToString() ?? "Yes", noButtonCaption?.ToString() ?? "No");
		}

		private static MessageBoxResult ShowWithCaptions(Window owner, string text, string caption, MessageBoxButton buttons, string yes, string no)
		{
			var result = buttons == MessageBoxButton.YesNo ? MessageBoxResult.No : MessageBoxResult.Cancel;
			var window = new Window
			{
				Title = caption,
				Owner = owner,
				SizeToContent = SizeToContent.WidthAndHeight,
				ResizeMode = ResizeMode.NoResize,
				WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner
			};
			var buttonPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
			void AddButton(string content, MessageBoxResult value)
			{
				var button = new Button { Content = content, MinWidth = 80, Margin = new Thickness(4) };
				button.Click += (s, e) => { result = value; window.Close(); };
				buttonPanel.Children.Add(button);
			}
			AddButton(yes, MessageBoxResult.Yes);
			AddButton(no, MessageBoxResult.No);
			if (buttons == MessageBoxButton.YesNoCancel)
			{
				AddButton("Cancel", MessageBoxResult.Cancel);
			}
			window.Content = new StackPanel
			{
				Margin = new Thickness(12),
				Children = { new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, MaxWidth = 400 }, buttonPanel }
			};
			window.ShowDialog();
			return result;
		}
	}
}
