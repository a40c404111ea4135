/*
 * Code-behind for a WPF user control with a bindable Title and a browse button for choosing a
 * script file. The click handler opens a file dialog with localized title and filter text, and
 * copies the chosen path into the txtPath text box.
 */
using System.Windows;
using System.Windows.Controls;
using Calmedor.Localization;
using Microsoft.Win32;

namespace ScriptSettingsUi
{
    public partial class ScriptSettingsView : UserControl
    {
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
            nameof(Title),
            typeof(string),
            typeof(ScriptSettingsView));

        public ScriptSettingsView()
        {
            InitializeComponent();
        }

        public string Title
        {
            get => (string)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog();
            dialog.Title = ResourceNames.ScriptSettings_SelectScriptTitle.ToString();
            dialog.Filter = ResourceNames.ScriptSettings_SelectScriptFilter?.ToString() + "<filter-suffix>";

            bool? result = dialog.ShowDialog();
            // ShowDialog returns null or false when the dialog is cancelled, and either leaves
            // txtPath unchanged.
            if (result.GetValueOrDefault())
                txtPath.Text = dialog.FileName;
        }
    }
}
