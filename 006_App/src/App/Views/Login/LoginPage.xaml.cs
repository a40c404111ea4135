/*
 * Code-behind for a login form: it focuses the username field on load, keeps the login button
 * enabled only while both username and password are non-empty, lets Enter in the password box
 * press that button, and shows the error text block only when it has text. The error text is also
 * announced to screen readers. Handlers on named child controls are attached after
 * InitializeComponent, because those fields are assigned there.
 */
using System;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Input;

namespace App.Views.Login
{
    /// <summary>
    /// Interaction logic for LoginPage.xaml
    /// </summary>
    public partial class LoginView2 : UserControl
    {
        public LoginView2()
        {
            Loaded += OnLoad;
            InitializeComponent();
            UsernameInput.txtText.TextChanged += OnTextChanged;
            PasswordBox.PasswordBox.KeyDown += OnPasswordBoxKeyDown;
            PasswordBox.PasswordBox.PasswordChanged += OnPasswordChanged;
            // TextBlock has no Text-changed event, so a dependency property descriptor watches
            // Text on tbError instead.
            var dpd = System.ComponentModel.DependencyPropertyDescriptor.FromProperty(TextBlock.TextProperty, typeof(TextBlock));
            dpd.AddValueChanged(tbError, OnTbErrorTextChanged);
        }

        void OnLoad(object sender, RoutedEventArgs e)
        {
            UsernameInput.txtText.Focus();
        }

        void OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            HandleTextChanges();
        }

        void OnTextChanged(object sender, TextChangedEventArgs e)
        {
            HandleTextChanges();
        }

        void HandleTextChanges()
        {
            // Example: username "a" with an empty password gives false, so the button stays
            // disabled until both fields hold text.
            btnLogin.IsEnabled = !string.IsNullOrEmpty(UsernameInput.txtText.Text) && !string.IsNullOrEmpty(PasswordBox.PasswordBox.Password);
        }

        void OnPasswordBoxKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && btnLogin.IsEnabled)
            {
                // Marking the key handled stops further processing, and invoking through the
                // automation peer clicks the button just as a real click would.
                e.Handled = true;
                ((IInvokeProvider)new ButtonAutomationPeer(btnLogin).GetPattern(PatternInterface.Invoke)).Invoke();
            }
        }

        void OnTbErrorTextChanged(object sender, EventArgs e)
        {
            // Hidden, unlike Collapsed, keeps the block's layout space, so the form does not shift
            // when an error appears.
            tbError.Visibility = string.IsNullOrEmpty(tbError.Text) ? Visibility.Hidden : Visibility.Visible;

            // The peer can be null, and then no live-region announcement is raised.
            var fap = UIElementAutomationPeer.FromElement(tbError);
            if (fap == null)
                return;

            fap.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
        }
    }
}
