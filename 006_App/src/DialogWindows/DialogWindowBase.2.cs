/*
 * Gives dialogs fixed window styling. The constructor sets sizing to the content's width and
 * height, an empty title, a black close button and a transparent title background. It then hands
 * the UI builder to SetContentBuilder, and the overridden properties return the stored values
 * unchanged.
 */
namespace DialogWindows
{
    using System;
    using Common.GUI;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;

    /// <summary>
    /// Base for dialog windows that size to their content.
    /// </summary>
    internal abstract class DialogWindowBase : DialogViewModelBase
    {
        /// <summary>
        /// These fields are readonly and set only in the constructor, so each property returns the
        /// same value for the dialog's whole lifetime.
        /// </summary>
        private readonly Nullable<SizeToContent> sizeToContent;
        private readonly string title;
        private readonly Brush closeButtonColor;
        private readonly Brush titleBackground;

    /// <inheritdoc/>
        protected DialogWindowBase(ComponentContext context, Func<ContentControl> uiBuilder)
            : base(context)
        {
            // Set Window styling defaults
            this.sizeToContent = System.Windows.SizeToContent.WidthAndHeight;
            this.title = string.Empty;
            // Each dialog gets its own brush instances rather than sharing them with other
            // dialogs.
            this.closeButtonColor = new SolidColorBrush(Colors.Black);
            this.titleBackground = new SolidColorBrush(Colors.Transparent);

            // Set content that should be displayed in window.
            this.SetContentBuilder(uiBuilder);
        }

        /// <inheritdoc/>
        public override Nullable<SizeToContent> SizeToContent
        {
            get { return this.sizeToContent; }
        }

        /// <inheritdoc/>
        public override string Title
        {
            get { return this.title; }
        }

        /// <inheritdoc/>
        public override Brush CloseButtonColor
        {
            get { return this.closeButtonColor; }
        }

        /// <inheritdoc/>
        public override Brush TitleBackground
        {
            get { return this.titleBackground; }
        }
    }
}
