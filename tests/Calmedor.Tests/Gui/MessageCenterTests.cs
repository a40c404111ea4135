using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using App.Logging.Entries;
using App.Messaging;
using App.Navigation.Context;
using App.Servers;
using MessageCenter.ViewModels;
using Calmedor.Configuration;
using Calmedor.Core.Backend.Api;
using Calmedor.GUI.Core;
using Calmedor.ViewModels;
using Messages.Formatted;
using Moq;
using Xunit;
using MainWindowViewModel = global::VpnClient.MainWindowViewModel;
using MessageService = global::Calmedor.VpnClient.Services.MessageService;
using StringResources = global::ResourceLoader.StringResources;

namespace Calmedor.Tests.Gui
{
    [Collection("GUI")]
    public class MessageCenterTests
    {
        // A message's kind and its text's payload key are hidden strings; the holder gives them.
        private static readonly string Inbox = StringResources.GetString(28274);
        private static readonly string Formatted = StringResources.GetString(28256);
        private static readonly string TextKey = StringResources.GetString(10012);

        private static string T(int id) => StringResources.GetString(id);

        /// <summary>
        /// The message service over an account data load holding the messages; the API session
        /// answers each message's content.
        /// </summary>
        private static MainWindowViewModel Window(out IClientServices services, params (Message message, ServerMessage content)[] messages)
        {
            GuiContext.RunUiInline();
            LocationsTests.RegisterPackScheme();
            var settings = new Settings { ServerDetails = new ServerDetails { Flags = new List<string>() } };
            GuiContext.Create(settings, out services);
            var context = Mock.Get(services);
            foreach (var (message, content) in messages)
                Mock.Get(services.GetClientSession()).Setup(s => s.SignInAsync(message.Id, It.IsAny<string>())).Returns(content);
            var service = new MessageService(services);
            context.Setup(c => c.MessageCenter).Returns(service);
            var window = new MainWindowViewModel(services);
            window.ShowMainPage(false, false);
            Mock.Get(services.AccountDataLoader).Raise(a => a.ConnectionInfoChanged += null, null,
                new ServerSnapshot(null, null, null, null, null, messages.Select(m => m.message).ToList()));
            return window;
        }

        private static (Message, ServerMessage) Item(string id, string type, string text = null, bool popup = false)
        {
            var content = new ServerMessage { Id = id, Type = type, Title = id.ToUpperInvariant() };
            if (text != null)
                content.Payload[TextKey] = text;
            return (new Message { Id = id, CanMarkRead = true, CanDelete = true, IsPopup = popup }, content);
        }

        private static StartupViewModel Open(MainWindowViewModel window, string messageId)
        {
            window.ShowPage(CalmeDorPages.MessageCenter, messageId);
            var centre = Assert.IsType<StartupViewModel>(window.CurrentViewModel);
            // The load clears IsBusy before it selects the message it was opened at.
            Assert.True(SpinWait.SpinUntil(() => !centre.IsBusy && (messageId == null || centre.SelectedMessage != null), 5000));
            return centre;
        }

        [Fact]
        public void TheMessageCentreOpensAtAMessageAndMarkingReadLowersTheUnreadCount()
        {
            var window = Window(out var services, Item("a", Inbox), Item("b", Inbox), Item("c", Inbox));
            var centre = Open(window, "b");

            Assert.Equal(new[] { "A", "B", "C" }, centre.Messages.Select(m => m.Title));
            Assert.Equal("B", centre.SelectedMessage.Title);
            Assert.Equal(3, window.MainFormVM.UnreadMessagesCount);

            centre.Messages[0].CommandMarkRead.Execute(null);
            Assert.Equal(2, window.MainFormVM.UnreadMessagesCount);
            centre.CommandMarkAllRead.Execute(null);
            Assert.Equal(0, window.MainFormVM.UnreadMessagesCount);
            Assert.False(window.MainFormVM.HasUnreadMessages);

            // Delete takes the selected message out of the list and out of the account's messages.
            centre.CommandDeleteSelectedMessage.Execute(null);
            Assert.Equal(new[] { "A", "C" }, centre.Messages.Select(m => m.Title));
            Assert.Equal(2, services.MessageCenter.Messages.Count);
            Assert.True(SpinWait.SpinUntil(() => Mock.Get(services.GetClientSession()).Invocations.Any(i => i.Method.Name == "SaveCredentials" && (string)i.Arguments[0] == "b"), 5000));
        }

        [Fact]
        public void ASnapshotRebuildsTheMessagesOnTheUiThreadWhereTheirReadersEnumerateThem()
        {
            Window(out var services);
            var onUi = false;
            var changedElsewhere = 0;
            var ui = new Mock<App.Dispatch.IUiDispatcher>();
            ui.Setup(d => d.BeginInvoke(It.IsAny<System.Action>())).Callback<System.Action>(a => { onUi = true; a(); onUi = false; });
            ((System.Collections.Specialized.INotifyCollectionChanged)services.MessageCenter.Messages).CollectionChanged += (s, e) => changedElsewhere += onUi ? 0 : 1;
            App.UiDispatch.DispatcherProvider.SetInstance(ui.Object);
            try
            {
                Mock.Get(services.AccountDataLoader).Raise(a => a.ConnectionInfoChanged += null, null,
                    new ServerSnapshot(null, null, null, null, null, new List<Message> { Item("a", Inbox).Item1 }));
            }
            finally
            {
                GuiContext.RunUiInline();
            }

            Assert.Single(services.MessageCenter.Messages);
            Assert.Equal(0, changedElsewhere);
        }

        [Fact]
        public void AMessageOfAnUnknownKindIsLeftOutAndTheRestAreListed()
        {
            var window = Window(out _, Item("u", "no-such-kind"), Item("a", Inbox));
            var centre = Open(window, null);

            Assert.Equal(new[] { "A" }, centre.Messages.Select(m => m.Title));
        }

        [Fact]
        public void AFormattedMessageShowsItsBBCodeAsHtml()
        {
            // The tags are the ones the message item defines, named by hidden strings: a plain
            // tag, the link tag with its [tag=value] address, a container and its list items,
            // which need no closing tag.
            var body = $"[{T(10180)}]1 < 2[/{T(10180)}] [{T(10000)}=https://x.test]site[/{T(10000)}] " +
                       $"[{T(10538)}][{T(10648)}]one[{T(10648)}]two[/{T(10538)}] [unknown]";
            var window = Window(out _, Item("f", Formatted, body));
            var centre = Open(window, "f");

            var message = Assert.IsType<BbCodeMessageItem>(Assert.Single(centre.Messages));
            Assert.Equal(body, message.RawText);
            Assert.Equal(T(10024)
                + T(10186) + "1 &lt; 2" + T(10196) + " "
                + T(10680) + "site" + T(10720) + " "
                + T(10552) + T(10654) + "one" + T(10666) + T(10654) + "two" + T(10666) + T(10580)
                + " [unknown]" + T(10154), message.GetHtmlText());
        }

        [Fact]
        public void AMessageLinkOpensThePageAndModeItNames()
        {
            var window = Window(out _);
            var banner = new ExpiringMessage(new Message { Id = "n", IsPopup = true });
            banner.SetChannel(Item("n", Formatted, "Try the streaming servers").Item2);

            // A formatted pop-up message comes as a banner whose link the main window follows
            // (OnMessageReceived hands the link on; that method also names the window type
            // IWindowDialogs returns, a WPF type Mono cannot load, so the link is handed on here).
            typeof(MainWindowViewModel).GetMethod("OnMessageLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(window, new object[] { banner, T(29182) + "locations#streaming" });

            var page = Assert.IsType<MultihopLocations.MultihopViewModel>(window.CurrentViewModel);
            Assert.NotNull(page.TagModeStreaming);
        }
    }
}
