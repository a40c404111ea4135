/*
 * Keeps the login button enabled only while both username and password are non-empty, lets Return
 * in the password box press it through UI Automation, and shows the error text only when it has
 * text. The constructor wires these handlers to the child controls and focuses the username field
 * once loaded.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Input;

namespace App.Views.Login
{
	/// <summary>
	/// Interaction logic for LoginView.xaml
	/// </summary>
	public partial class LoginView : UserControl
	{
		public LoginView()
		{
			this.InitializeComponent();

			this.UsernameInput.txtText.TextChanged += this.OnInputChanged;
			this.PasswordBox.PasswordBox.PasswordChanged	+= this.OnPasswordChanged;
			this.PasswordBox.PasswordBox.KeyDown			+= this.OnKeyDown;

			// TextBlock.Text has no change event, so this descriptor calls OnLoginError whenever
			// the error text changes.
			DependencyPropertyDescriptor.FromProperty(TextBlock.TextProperty, typeof(TextBlock)).AddValueChanged(this.tbError, this.OnLoginError);

			this.Loaded += this.OnLoaded;

			return;
		}

		private void OnInputChanged(Object Sender, TextChangedEventArgs Event)
			=> this.VerifyButton();

		private void OnPasswordChanged(Object Sender, RoutedEventArgs Event)
			=> this.VerifyButton();

		private void OnKeyDown(Object s, KeyEventArgs e)
		{
			if (e.Key == Key.Return && btnLogin.IsEnabled)
			{
				e.Handled = true;
				// The automation peer's Invoke raises the button's Click as a real press would.
				ButtonAutomationPeer peer = new ButtonAutomationPeer(btnLogin);
				IInvokeProvider invokeProv = peer.GetPattern(PatternInterface.Invoke) as IInvokeProvider;
				invokeProv.Invoke();
			}
		}

		private void OnLoginError(Object Sender, EventArgs Event)
		{
			if (String.IsNullOrEmpty (this.tbError.Text ))
				this.tbError.Visibility = Visibility.Hidden;
			else
				this.tbError.Visibility = Visibility.Visible;

			// LiveRegionChanged lets screen readers announce the new error; FromElement returns
			// null if no peer was created.
			var peer	= UIElementAutomationPeer.FromElement(this.tbError);

			if (peer != null)
			{
				peer.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
			}

			return;
		}

		private void OnLoaded(Object Sender, RoutedEventArgs Event)
		{
			this.UsernameInput.txtText.Focus();
			return;
		}

		private void VerifyButton()
			=> this.btnLogin.IsEnabled	= !String.IsNullOrEmpty(this.UsernameInput.txtText.Text)
										&& !String.IsNullOrEmpty(this.PasswordBox.PasswordBox.Password);
	}
}
