/*
 * Sizes the window from a WindowViewModel when it becomes the DataContext, and on load fills the
 * ContentControl with a control from the view model's content factory.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ContentWindows
{
	public partial class ResizableWindow : Window
	{
		private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			WindowViewModel viewModel = e.NewValue as WindowViewModel;
			if (viewModel == null)
			{
				return;
			}
			// A null SizeToContent keeps the window's current sizing mode.
			System.Nullable<SizeToContent> sizeToContent = viewModel.SizeToContent;
			if (sizeToContent.HasValue)
			{
				SizeToContent = sizeToContent.Value;
			}
			Width = viewModel.WindowWidth;
			Height = viewModel.WindowHeight;
		}

		private void OnLoaded(object sender, RoutedEventArgs e)
		{
			// Unlike the DataContext handler, this cast throws if DataContext is another type.
			WindowViewModel viewModel = (WindowViewModel)DataContext;
			System.Func<ContentControl> contentFactory = viewModel == null ? null : viewModel.GetContentFactory();
			ContentControl content = contentFactory == null ? null : contentFactory();
			// A missing view model, factory or control leaves the existing content unchanged.
			if (content == null)
			{
				return;
			}
			ContentControl.Content = content;
		}
	}
}
