/*
 * Builds the user-facing messages for connection, API and disconnect situations, each bound to the
 * context of the view model passed in. Plain text messages are returned ready to show. The
 * reconnect variants return a delegate that builds a new message each time it runs, and hand back
 * a type string through an out parameter. Call-to-action messages carry a command that calls back
 * into the view model when the user acts.
 */
using System;
using Calmedor.Localization;

namespace Client.Messages
{
    internal class ConnectionMessageFactory
    {
        /// <summary>
        /// Read for its Context when each message is built and when a returned delegate runs, and
        /// used by the logout command.
        /// </summary>
        private readonly rWn01PTq000D8GgZog.MainWindowViewModel _viewModel;

        public ConnectionMessageFactory(rWn01PTq000D8GgZog.MainWindowViewModel viewModel)
        {
            _viewModel = viewModel;
        }

        public MessageBase CreateNoInternetConnectionMessage()
        {
            var message = new TextMessage(_viewModel.Context);
            message.Text = ResourceNames.NoInternetConnectionWarning.ToString();
            message.IsWarning = true;

            return message;
        }

        public MessageBase CreateApiUnreachableMessage()
        {
            var message = new TextMessage(_viewModel.Context);
            message.Text = ResourceNames.ReachingApi_TryingToReach.ToString();
            message.IsWarning = true;

            return message;
        }

        /// <summary>
        /// Unlike the two methods above, the disconnect notices leave IsWarning at its default.
        /// </summary>
        public MessageBase CreateDisconnectingBeforeLogoutMessage()
        {
            var message = new TextMessage(_viewModel.Context);
            message.Text = ResourceNames.DisconnectingBeforeLogoutWarning.ToString();
            return message;
        }

        public MessageBase CreateDisconnectingBeforeShutdownMessage()
        {
            var message = new TextMessage(_viewModel.Context);
            message.Text = ResourceNames.DisconnectingBeforeShutdownWarning.ToString();
            return message;
        }

        /// <summary>
        /// The out type and the message's first constructor argument both come from resource lookup
        /// 10528. The lookup runs once now and again on every invocation of the returned delegate.
        /// </summary>
        public Func<MessageBase> CreateNewVpnTypeReconnectFactory(out string type)
        {
            type = ResourceApi.StringResources.voEoRKAYfy(10528);

            return () => new ReconnectMessage(ResourceApi.StringResources.voEoRKAYfy(10528), _viewModel.Context) {Text = ResourceNames.ReconnectForNewVpnTypeWarning.ToString()};
        }

        public Func<MessageBase> ReconnectForSettingsOnlyNewConnection(out string type)
        {
            type = ResourceApi.StringResources.voEoRKAYfy(10590);

            return () =>
            {
                var message = new ReconnectMessage(ResourceApi.StringResources.voEoRKAYfy(10590), _viewModel.Context);
                message.Text = ResourceNames.ReconnectForSettingsOnlyNewConnection.ToString();

                return message;
            };
        }

        /// <summary>
        /// The retry command ignores its parameter and reloads account data through the context's
        /// loader.
        /// </summary>
        public MessageBase CreateRetryableErrorMessage()
        {
            var message = new CallToActionMessage(_viewModel.Context);
            message.IsWarning = true;
            message.Text = ResourceNames.Message_CreateUserUnableToProcessError.ToString();
            message.CtaText = ResourceNames.ApiIsNotReachable_Retry.ToString();
            message.CtaCommand = new RelayCommand(m =>
            {
                _viewModel.Context.AccountDataLoader.LoadAccountData();
            }, null);

            return message;
        }

        /// <summary>
        /// The call-to-action runs the view model's Logout.
        /// </summary>
        public MessageBase CreateLogoutRequiredMessage()
        {
            var message = new CallToActionMessage(_viewModel.Context);
            message.IsWarning = true;
            message.Text = ResourceNames.ApiErrorLogoutRequired.ToString();
            message.CtaText = ResourceNames.ApiErrorLogoutRequired_Relogin.ToString();
            message.CtaCommand = new RelayCommand(m => _viewModel.Logout(), null);

            return message;
        }
    }
}
