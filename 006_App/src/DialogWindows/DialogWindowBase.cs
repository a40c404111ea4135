/*
 * Base view model for dialog windows. Derived classes supply a Title and may override the virtual
 * appearance getters, which otherwise return fixed defaults held in readonly fields. Only derived
 * classes can change the two flags. The content factory is a plain field that raises no
 * notification. The close command is built once and expects the bound window as its parameter.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using App.Localization.Components;
using App.Navigation.Context;

namespace DialogWindows
{
    using App.Commands;

    internal abstract class DialogWindowBase : LocalizedComponent
    {
        /// <summary>
        /// Both flags start true, and only the protected setters below change them.
        /// </summary>
        private bool canCommandClose = true;
        private bool showTitle = true;
        private readonly ICommand closeCommand;
        private Func<ContentControl> contentFactory;
        private readonly Brush titleBackground = new SolidColorBrush(Colors.Red);
        private readonly Brush titleForeground = new SolidColorBrush(Colors.White);
        private readonly int windowHeight = 420;
        private readonly int windowWidth = 380;
        private readonly SizeToContent? sizeToContent = null;
        private readonly Brush closeButtonColor = new SolidColorBrush(Colors.White);

        protected DialogWindowBase(IClientServices services) : base(services)
        {
            // The parameter must be the dialog Window itself. Setting DialogResult to false closes
            // a window opened with ShowDialog, and a parameter that is not a Window fails the
            // cast.
            closeCommand = new RelayCommand(o => ((Window)o).DialogResult = false);
        }

        public abstract string Title { get; }

        public ICommand CommandClose
        {
            get
            {
                return closeCommand;
            }
        }

        public bool CanCommandClose
        {
            get
            {
                return canCommandClose;
            }
            protected set
            {
                SetProperty(ref canCommandClose, value, "CanCommandClose");
            }
        }

        public bool ShowTitle
        {
            get
            {
                return showTitle;
            }
            protected set
            {
                SetProperty(ref showTitle, value, "ShowTitle");
            }
        }

        /// <summary>
        /// Returns null until SetContentFactory is called. Replacing the factory raises no
        /// notification, so callers see only the value set before they read it.
        /// </summary>
        public Func<ContentControl> GetContentFactory()
        {
            return contentFactory;
        }

        public void SetContentFactory(Func<ContentControl> factory)
        {
            contentFactory = factory;
        }

        /// <summary>
        /// The defaults are a red title bar, white title text and close button, 420 by 380, and no
        /// SizeToContent. Overriding a getter is the only way to change them, since the fields are
        /// readonly.
        /// </summary>
        public virtual Brush TitleBackground
        {
            get
            {
                return titleBackground;
            }
        }

        public virtual Brush TitleForeground
        {
            get
            {
                return titleForeground;
            }
        }

        public virtual int WindowHeight
        {
            get
            {
                return windowHeight;
            }
        }

        public virtual int WindowWidth
        {
            get
            {
                return windowWidth;
            }
        }

        public virtual SizeToContent? SizeToContent
        {
            get
            {
                return sizeToContent;
            }
        }

        public virtual Brush CloseButtonColor
        {
            get
            {
                return closeButtonColor;
            }
        }
    }
}
