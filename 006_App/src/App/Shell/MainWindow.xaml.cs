/*
 * Main window that takes its size and content from a DialogWindowBase view model, ignoring any
 * other data context; sizing is reapplied on each data-context change, and content is built once
 * on load.
 */
using System.Windows;
using System.Windows.Controls;

namespace App.Shell
{
	public partial class MainWindow : Window
	{
		public MainWindow()
		{
			InitializeComponent();
			DataContextChanged += OnDataContextChanged;
			Loaded += OnLoaded;
		}
		#region private methods

		private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs obj)
		{
			if (!(obj.NewValue is DialogWindows.DialogWindowBase viewModel)) return;
			// A null SizeToContent keeps the window's current setting.
			SizeToContent = viewModel.SizeToContent ?? SizeToContent;
			Width = viewModel.WindowWidth;
			Height = viewModel.WindowHeight;
		}

		private void OnLoaded(object sender, RoutedEventArgs e)
		{
			if (!(DataContext is DialogWindows.DialogWindowBase viewModel)) return;
			// If there is no factory, or it returns null, the existing content stays.
			var content = viewModel.GetContentFactory()?.Invoke();
			if (content != null)
			{
				ContentControl.Content = content;
			}
		}
		#endregion
	}
}
