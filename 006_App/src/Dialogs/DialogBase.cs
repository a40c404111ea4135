/*
 * An abstract modal dialog base that fixes its look once in the constructor: it sizes to content
 * in width and height, has an empty title, an opaque light grey close button and a transparent
 * title background. The read-only overrides return these fields, and the content factory is passed
 * on to the base modal setup.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Calmedor.Common.GUI;

namespace Dialogs
{
    internal abstract class DialogBase : ModalWindowBase
    {
        private readonly SizeToContent? _sizeToContent;
        private readonly string _title;
        private readonly Brush _closeButtonColor;
        private readonly Brush _titleBackground;

        protected DialogBase(AppHost executor, Func<ContentControl> userControl)
            : base(executor)
        {
            _sizeToContent = System.Windows.SizeToContent.WidthAndHeight;
            _title = string.Empty;
            // Alpha 255 makes it opaque, and equal RGB channels of 192 give a light grey.
            _closeButtonColor = new SolidColorBrush(Color.FromArgb(255, 192, 192, 192));
            _titleBackground = new SolidColorBrush(Colors.Transparent);

            SetBaseModal(userControl);
        }

        public override SizeToContent? SizeToContent
        {
            get { return _sizeToContent; }
        }

        public override string Title
        {
            get { return _title; }
        }

        public override Brush CloseButtonColor
        {
            get { return _closeButtonColor; }
        }

        public override Brush TitleBackground
        {
            get { return _titleBackground; }
        }
    }
}
