using System;
using System.Windows.Input;
using App.Commands;
using App.Messaging;
using App.Support;

namespace Calmedor.ViewModels.Main
{
    /// <summary>
    /// A notification message shown as a banner on the main page (MainViewModel.FaMessageVM): its
    /// title, its text with an inline link (Views.Links.LinkTextView renders it), and the link and
    /// close actions the main window passes in.
    /// </summary>
    internal class FaMessageVM : IAlertMessage
    {
        private readonly ServerMessage message;

        public FaMessageVM(ServerMessage message, Action<string> onLinkClicked, Action onClose)
        {
            this.message = message;
            CommandNavigate = new RelayCommand(link => onLinkClicked(link as string));
            CommandClose = new RelayCommand(o => onClose());
        }

        public string Title => message.Title;

        /// <summary>The message text, the same payload entry a formatted message shows.</summary>
        public string Body => message.HasPayloadEntry ? message.Payload[ServerMessage.Lookup(10012)] : string.Empty;

        public ICommand CommandNavigate { get; }

        public ICommand CommandClose { get; }
    }
}
