/*
 * An observable message that holds its text, a close command, a can-close flag and a warning flag
 * for binding. Subclasses set the command and the flag through protected setters. When the
 * language changes, it re-raises Text so bound views read it again.
 */
using System.Windows.Input;
using Calmedor.Common.GUI;

namespace Messages
{
    internal class NotificationMessage : ObservableBase, ICloseRequest
    {
        private string _text;
        private ICommand _commandClose;
        private bool _canClose;
        private bool _isWarning;

        public NotificationMessage(AppHost clientWindow) : base(clientWindow)
        { }

        public string Text
        {
            get { return _text; }
            // This setter raises no change notification; Text is announced only from the
            // language-change handler.
            set { _text = value; }
        }

        public ICommand CommandClose
        {
            get { return _commandClose; }
            protected set { _commandClose = value; }
        }

        public bool CanClose
        {
            get { return _canClose; }
            protected set { _canClose = value; }
        }

        public bool IsWarning
        {
            get { return _isWarning; }
            set { _isWarning = value; }
        }

        protected override void OnLanguageChanged(object sender, System.EventArgs e)
        {
            base.OnLanguageChanged(sender, e);
            RaisePropertyChanged("Text");
        }
    }
}
