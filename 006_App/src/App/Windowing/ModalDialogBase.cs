/*
 * A base for modal dialog view models that fixes their window look: the window sizes to its
 * content in both directions, the title is empty, the close button is grey and the title bar is
 * transparent. The content is built from the supplied factory during construction.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace App.Windowing
{
	internal abstract class ModalDialogBase : WindowViewModel
	{
		protected ModalDialogBase(AppContext context, Func<ContentControl> contentFactory) : base(context)
		{
			this.sizeToContent = new SizeToContent?(System.Windows.SizeToContent.WidthAndHeight);
			this.title = string.Empty;
			// Fully opaque grey, with all three channels at 192.
			this.closeButtonColor = new SolidColorBrush(Color.FromArgb(byte.MaxValue, 192, 192, 192));
			this.titleBackground = new SolidColorBrush(Colors.Transparent);
			// This runs inside the base constructor, before any derived constructor body, so
			// derived fields are not yet set.
			this.InitializeContent(contentFactory);
		}

		public override SizeToContent? SizeToContent => this.sizeToContent;

		public override string Title => this.title;

		public override Brush CloseButtonColor => this.closeButtonColor;

		public override Brush TitleBackground => this.titleBackground;

		private readonly SizeToContent? sizeToContent;

		private readonly string title;

		private readonly Brush closeButtonColor;

		private readonly Brush titleBackground;
	}
}
