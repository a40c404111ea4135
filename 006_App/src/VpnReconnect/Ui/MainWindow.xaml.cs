/*
 * Runs startup work once the window's content first renders, and shows that work's progress
 * messages in a text box. OnContentRendered brings the window forward, reads app settings from the
 * configuration source, and passes them with the window as progress reporter to
 * StartupRunner.xXg664Owcl. It then enables both buttons. ProgressChanged reveals txtOutput and
 * appends each message on its own line.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;

namespace VpnReconnect.Ui
{
	public partial class MainWindow : Window, nLloDN9KZCGsLtj63X6.IProgressReporter
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		public MainWindow()
		{
			// Runs bootstrap initialization before InitializeComponent builds the XAML controls.
			MainWindow.InitializeStatics();
			this.InitializeComponent();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		protected override void OnContentRendered(EventArgs e)
		{
			base.OnContentRendered(e);
			MainWindow.ActivateWindow(this);
			// Setting Topmost true and then back to false raises the window above others without
			// leaving it pinned on top.
			MainWindow.SetTopmost(this, true);
			MainWindow.FocusElement(this);
			MainWindow.SetTopmost(this, false);
			DknYnX9LDfj7GKBjISi.StartupRunner.xXg664Owcl(MainWindow.GetAppSettings(MainWindow.GetConfigurationSource()), this);
			// Reached only after the runner call returns.
			MainWindow.SetEnabled(this.btnReconnectToVPN, true);
			MainWindow.SetEnabled(this.btnReenableInternet, true);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void Button_Click(object sender, RoutedEventArgs e)
		{
			// Setting DialogResult closes a window shown with ShowDialog, which then returns true.
			base.DialogResult = new bool?(true);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void ProgressChanged(int progress, string message)
		{
			// Touches WPF controls directly, so calls must arrive on the window's dispatcher
			// thread.
			MainWindow.SetVisibility(this.txtOutput, Visibility.Visible);
			this.txtOutput.AppendText((string)MainWindow.ConcatStrings(message, Environment.NewLine));
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void InitializeStatics()
		{
			Bootstrap.Bootstrap.nGeuhAEzcklgV();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static bool ActivateWindow(object e)
		{
			return ((Window)e).Activate();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void SetTopmost(object e, bool o)
		{
			((Window)e).Topmost = o;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static bool FocusElement(object e)
		{
			return ((UIElement)e).Focus();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object GetConfigurationSource()
		{
			return ConfigurationAccess.AppEnvironment.huDZEcdP4();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object GetAppSettings(object e)
		{
			return ((Qj3bstsZTakqJeXmQUj.IAppConfig)e).AppSettings;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void SetEnabled(object e, bool o)
		{
			((UIElement)e).IsEnabled = o;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void SetVisibility(object e, Visibility o)
		{
			((UIElement)e).Visibility = o;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object ConcatStrings(object e, object o)
		{
			return string.Concat((string)e, (string)o);
		}
	}
}
