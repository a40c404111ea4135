/*
 * A WPF dialog view model that collects a username, an optional email and a password twice, then
 * submits them through the client session. Submit checks the input locally, sends the request on a
 * background task, and ends in one of three states: a congratulations view, a fatal error view, or
 * a message on one field. Each error string has a derived Has flag that its setter raises as well,
 * so bindings that show or hide messages follow the text.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using App.Credentials;
using App.Errors;
using App.Logging.Levels;
using App.Login;
using App.Navigation.Context;
using DialogWindows;
using Calmedor.Common.GUI.Helpers;
using Calmedor.Common.Logging;
using Calmedor.Localization;
using ResourceLoader;
using ApiErrors2;
using AppConfiguration;

namespace Credentials.Dialogs
{
	internal class SetCredentialsDialog : DialogWindowBase, ILoginViewModel
	{
		private bool isBusy = false;

		private readonly ILogger logger = null;

		private object username = null;

		private object email = null;

		private object usernameError = null;

		private object emailError = null;

		private object passwordError = null;

		private bool showInputs = false;

		private bool hasFatalError = false;

		private bool congratulations = false;

		private readonly ICommand commandSetCredentials = null;

		private readonly Brush titleBackground = null;

		private readonly Brush titleForeground = null;

		private readonly Brush closeButtonColor = null;

		/// <summary>
		/// Opens with the inputs shown; the title bar is plain like the other host dialogs'.
		/// </summary>
		public SetCredentialsDialog(IClientServices services) : base(services)
		{
			// The command passes its parameter to Submit, so the view must bind it to an array
			// holding the two password boxes.
			logger = LoggerFactory.Get(nameof(SetCredentialsDialog));
			commandSetCredentials = new App.Commands.RelayCommand(Submit);
			// Set through the field, not the property, so no change notice is raised before the
			// view binds.
			showInputs = true;
			titleBackground = new SolidColorBrush(Colors.Transparent);
			titleForeground = new SolidColorBrush(Colors.Black);
			// Opaque light grey: the alpha is full and each channel is 192.
			closeButtonColor = new SolidColorBrush(Color.FromArgb(byte.MaxValue, 192, 192, 192));
		}

		public bool IsBusy
		{
			get
			{
				return isBusy;
			}
			private set
			{
				SetProperty(ref isBusy, value, "IsBusy");
			}
		}

		public string Username
		{
			get => (string)username;
			set => SetProperty(ref username, value);
		}

		/// <summary>
		/// Computed from Email, so the Email setter raises it by hand after each change.
		/// </summary>
		public bool HasEmail => !string.IsNullOrEmpty(Email);

		public string Email
		{
			get => (string)email;
			set
			{
				SetProperty(ref email, value);
				RaisePropertyChanged(nameof(HasEmail));
			}
		}

		public bool HasUsernameError => !string.IsNullOrEmpty(UsernameError);

		public string UsernameError
		{
			get
			{
				return (string)usernameError;
			}
			private set
			{
				SetProperty(ref usernameError, value, nameof(UsernameError));
				RaisePropertyChanged(nameof(HasUsernameError));
			}
		}

		public bool HasEmailError => !string.IsNullOrEmpty(EmailError);

		public string EmailError
		{
			get
			{
				return (string)emailError;
			}
			private set
			{
				SetProperty(ref emailError, value, nameof(EmailError));
				RaisePropertyChanged(nameof(HasEmailError));
			}
		}

		public bool HasPasswordError => !string.IsNullOrEmpty(PasswordError);

		public string PasswordError
		{
			get
			{
				return (string)passwordError;
			}
			set
			{
				SetProperty(ref passwordError, value, nameof(PasswordError));
				RaisePropertyChanged(nameof(HasPasswordError));
			}
		}

		public ICommand CommandSetCredentials => commandSetCredentials;

		public bool ShowInputs
		{
			get
			{
				return showInputs;
			}
			private set
			{
				SetProperty(ref showInputs, value, "ShowInputs");
			}
		}

		public bool HasFatalError
		{
			get
			{
				return hasFatalError;
			}
			private set
			{
				SetProperty(ref hasFatalError, value, "HasFatalError");
			}
		}

		public bool Congratulations
		{
			get
			{
				return congratulations;
			}
			private set
			{
				SetProperty(ref congratulations, value, "Congratulations");
			}
		}

		public override string Title => ResourceNames.Settings_SetAccountCredentials.ToString();

		public override SizeToContent? SizeToContent => System.Windows.SizeToContent.WidthAndHeight;

		public override Brush TitleBackground => titleBackground;

		public override Brush TitleForeground => titleForeground;

		public override Brush CloseButtonColor => closeButtonColor;

		/// <summary>
		/// Clears all three field errors first so an old message never stays beside a new one, then
		/// stops at the first local check that fails, so at most one field shows an error.
		/// </summary>
		private async void Submit(object parameter)
		{
			// The casts throw if the parameter is not an array whose first two items are the
			// password box and then the confirm box.
			object[] inputs = (object[])parameter;
			PasswordBox passwordInput = (PasswordBox)inputs[0];
			PasswordBox confirmInput = (PasswordBox)inputs[1];
			EmailError = null;
			PasswordError = null;
			UsernameError = null;
			if (passwordInput.Password != confirmInput.Password)
			{
				PasswordError = ResourceNames.Common_PaswordsDoNotMatch.ToString();
				return;
			}
			// Inclusive bounds: a 5-character password is rejected, while 6 and 64 characters
			// pass.
			if (passwordInput.Password.Length < 6 || passwordInput.Password.Length > 64)
			{
				PasswordError = ResourceNames.SetAccountCredentials_PasswordLengthWarning.ToString();
				return;
			}
			// Email is optional: null or empty skips the format check and is still sent.
			if (!string.IsNullOrEmpty(Email) && !EmailValidatorHelper.Validate(Email))
			{
				EmailError = ResourceNames.EmailValidator_InvalidEmail.ToString();
				return;
			}
			IsBusy = true;
			// The request runs on the thread pool; once the await resumes, the property setters
			// that follow run in the caller's context again.
			ErrorResponse response = await Task.Run(new Func<ErrorResponse>(SendCredentialsRequest));
			IsBusy = false;
			logger.Debug(StringResources.GetString(29262) + (response == null
				? StringResources.GetString(22990)
				: response.Code.ToString() + StringResources.GetString(13210) + response.ErrorCode.ToString() + StringResources.GetString(13210) + response.ErrorType.ToString()));
			// Null means the token refresh failed, so no server error details are available.
			if (response == null)
			{
				ShowFatalError();
				return;
			}
			// Success hides the title and the inputs and shows only the congratulations view.
			if (response.Code == 200)
			{
				ShowTitle = false;
				ShowInputs = false;
				Congratulations = true;
				return;
			}
			// Only validation errors can be shown next to a field; every other kind of error ends
			// in the fatal view.
			if (response.ErrorType != ApiErrorKind.Validation)
			{
				ShowFatalError();
				return;
			}
			switch (response.ErrorCode)
			{
			case ApiErrorCode.Unknown:
			case ApiErrorCode.InvalidRequest:
			case ApiErrorCode.AlreadyHasCredentials:
				ShowFatalError();
				break;
			case ApiErrorCode.InvalidUsername:
				UsernameError = response.ErrorMessage;
				break;
			case ApiErrorCode.InvalidPassword:
				PasswordError = response.ErrorMessage;
				break;
			case ApiErrorCode.InvalidEmail:
				EmailError = response.ErrorMessage;
				break;
			// A validation code not listed above throws, and because Submit is async void the
			// exception is not returned to the command.
			default:
				throw new ArgumentOutOfRangeException();
			}

			// Gets a token from the stored account uuid and the entered values, then returns the
			// result of the locations call made with that token.
			ErrorResponse SendCredentialsRequest()
			{
				Calmedor.Configuration.Settings settings = Context.AppSettings.Settings;
				string token;
				if (!Context.GetClientSession().TryRefreshToken(settings.Credentials.Uuid, Username, passwordInput.Password, Email, out token))
				{
					return null;
				}
				ErrorResponse result = Context.GetClientSession().GetLocations(token);
				Context.GetClientSession().IsEmailValid(token);
				return result;
			}

			// Hides the title and the inputs so that only the fatal error view remains.
			void ShowFatalError()
			{
				ShowTitle = false;
				ShowInputs = false;
				HasFatalError = true;
			}
		}
	}
}
