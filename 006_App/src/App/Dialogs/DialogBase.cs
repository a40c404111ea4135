/*
 * Gives every derived dialog the same fixed look by overriding four DialogWindowBase properties.
 * The values are size to width and height, an empty title, a light grey close button and a
 * transparent title bar. All of them are set once in the constructor and only read afterwards. The
 * constructor also hands the subclass's content factory to the base class.
 */
using System;
using System.Windows;
using System.Windows.Media;
using App.Navigation.Context;
using DialogWindows;

namespace App.Dialogs
{
    internal abstract class DialogBase : DialogWindowBase
    {
        private readonly SizeToContent? sizeToContent;

        private readonly string title;

        private readonly Brush closeButtonColor;

        private readonly Brush titleBackground;

        /// <summary>
        /// The settings go to DialogWindowBase, and derived dialogs read them back through Context.
        /// </summary>
        protected DialogBase(IClientServices appSettings, Func<System.Windows.Controls.ContentControl> factory)
            : base(appSettings)
        {
            // The property is nullable, but this constructor always sets it, so the window sizes
            // itself to its content in both directions.
            this.sizeToContent = System.Windows.SizeToContent.WidthAndHeight;
            this.title = string.Empty;
            // Fully opaque grey, with red, green and blue each 192 out of 255.
            this.closeButtonColor = new SolidColorBrush(Color.FromArgb(byte.MaxValue, 192, 192, 192));
            this.titleBackground = new SolidColorBrush(Colors.Transparent);
            // The factory is registered last, after all appearance fields are assigned.
            this.SetContentFactory(factory);
        }

        public override SizeToContent? SizeToContent
        {
            get
            {
                return this.sizeToContent;
            }
        }

        public override string Title
        {
            get
            {
                return this.title;
            }
        }

        public override Brush CloseButtonColor
        {
            get
            {
                return this.closeButtonColor;
            }
        }

        public override Brush TitleBackground
        {
            get
            {
                return this.titleBackground;
            }
        }
    }
}
