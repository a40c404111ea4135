/*
 * Code-behind for a login form with a username box and two password boxes. It puts focus on the
 * username once loaded, enables the set-credentials button only while all three fields are
 * non-empty, and clears the view model's password error on every edit. While a reveal button is
 * held, the matching password is shown in plain text.
 */
using App.Login;
using Calmedor.Common.GUI.Controls;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace LoginViews
{
    /// <summary>
    /// Lógica de interacción para LoginView.xaml
    /// </summary>
    public partial class LoginView : UserControl
    {
        public LoginView()
        {
            InitializeComponent();
            this.Loaded += (sender, e) =>
            {
                tbUsername.txtText.Focus();
            };
            
            tbUsername.txtText.TextChanged += (sender, e) => validateModel();
            PasswordBox1.PasswordBox.PasswordChanged += (sender, e) => validateModel();
            PasswordBox2.PasswordBox.PasswordChanged += (sender, e) => validateModel();

            // IsPressed raises no changed event of its own, so a property descriptor observes it
            // on both reveal buttons.
            var isPressedDescriptor = DependencyPropertyDescriptor.FromProperty(ButtonBase.IsPressedProperty, typeof(Button));
            isPressedDescriptor.AddValueChanged(btnShowPassword1, onShowPasswordButtonPressedChanged);
            isPressedDescriptor.AddValueChanged(btnShowPassword2, onShowPasswordButtonPressedChanged);
        }

        private void validateModel()
        {
            if (string.IsNullOrEmpty(tbUsername.txtText.Text) ||
                string.IsNullOrEmpty(PasswordBox1.PasswordBox.Password) ||
                string.IsNullOrEmpty(PasswordBox2.PasswordBox.Password))
            {
                btnSetCredentials.IsEnabled = false;
            }
            else
            {
                btnSetCredentials.IsEnabled = true;
            }

            // DataContext must implement ILoginViewModel or this cast throws; clearing
            // PasswordError drops any earlier error once the user edits a field.
            var viewModel = (ILoginViewModel)DataContext;
            viewModel.PasswordError = null;
        }

        private static void onShowPasswordButtonPressedChanged(object sender, EventArgs e)
        {
            var button = (Button)sender;
            bool isPressed = button.IsPressed;
            // Each reveal button's Tag must hold its WatermarkPasswordBox, whose own Tag holds the
            // TextBlock that shows the password.
            var passwordBox = (WatermarkPasswordBox)button.Tag;
            var visiblePassword = (TextBlock)passwordBox.Tag;

            if (isPressed)
            {
                // With an empty password nothing is shown and the overlay stays collapsed, so
                // releasing the button changes nothing.
                if (string.IsNullOrEmpty(passwordBox.PasswordBox.Password))
                    return;

                visiblePassword.Text = passwordBox.PasswordBox.Password;
                visiblePassword.Visibility = Visibility.Visible;
                // A transparent foreground hides the masked characters beneath the overlay; black
                // is restored on release.
                passwordBox.PasswordBox.Foreground = Brushes.Transparent;
            }
            else if (visiblePassword.Visibility == Visibility.Visible)
            {
                visiblePassword.Visibility = Visibility.Collapsed;
                passwordBox.PasswordBox.Foreground = Brushes.Black;
            }
        }
    }
}
