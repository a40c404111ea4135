/*
 * Builds a terms line from a localized intro text by splitting it at two markers and putting
 * terms-of-service and privacy-policy hyperlinks in their places. The constructor loads the markup
 * and then hooks Loaded, where the inlines are rebuilt. The small static helpers take object
 * arguments and cast them to the WPF type each call needs, so a wrong type shows up as
 * InvalidCastException.
 */
using System;
using System.CodeDom.Compiler;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Markup;
namespace Legal {
    /// <summary>
    /// TermsView
    /// </summary>
    public partial class TermsView : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector {
        internal object Grid;
        
        internal object Border1;
        
        internal object Border2;
        
        internal object termsTextBlock;
        private bool _contentLoaded;

        internal static object currentTermsView;

        public TermsView() {
            ResourceLoader.StringResources.Initialize();
            Startup5.Bootstrap2.Run2();
            InitializeComponent();
            // Hooked after InitializeComponent because the handler reads termsTextBlock and Grid,
            // which markup loading fills in.
            AttachLoadedHandler(this, new RoutedEventHandler(OnTermsLoaded));
        }

        private void OnTermsLoaded(object sender, RoutedEventArgs e) {
            // Clearing first keeps a repeated Loaded event, such as after the control is re-added
            // to a tree, from appending the text and links a second time.
            ClearInlines(GetTextBlockInlines(termsTextBlock));
            // FindResource searches up from the Grid and throws if the key is missing. The as-cast
            // gives null when the resource is not a Style, which leaves the links without that
            // style.
            System.Windows.Style linkStyle = ((System.Windows.FrameworkElement)(Grid)).FindResource(GetTermsResource(42324)) as System.Windows.Style;
            string introText = GetIntroTermsText().ToString();
            // Finds the first marker, which must be present: a result of -1 makes the Substring
            // that follows throw ArgumentOutOfRangeException. The text before the marker is added
            // as plain text.
            int termsIndex = IndexOfText(introText, GetTermsResource(42346), System.StringComparison.OrdinalIgnoreCase);
            ((System.Windows.Controls.TextBlock)(termsTextBlock)).Inlines.Add(introText.Substring(0, termsIndex));
            Hyperlink termsLink = new Hyperlink(new Run(Calmedor.Localization.ResourceNames.SettingsPage_TermsOfService.ToString())) { Style = linkStyle };
            // DataContext must already implement IFreeAccountState when Loaded fires; otherwise
            // the cast throws, and a null DataContext throws on member access.
            SetHyperlinkCommand(termsLink, ((FreeAccount2.IFreeAccountState)(this.DataContext)).CommandToS);
            ((System.Windows.Controls.TextBlock)(termsTextBlock)).Inlines.Add(termsLink);
            int privacyIndex = IndexOfText(introText, GetTermsResource(42356), System.StringComparison.OrdinalIgnoreCase);
            // Takes the text between the two markers, skipping three characters after the first.
            // For example, termsIndex 10 and privacyIndex 30 give start 13 and length 17, so
            // characters 13 to 29 are added. The second marker must therefore lie at least three
            // characters after the first.
            AddInlineText(((System.Windows.Controls.TextBlock)(termsTextBlock)).Inlines, SubstringOf(introText, termsIndex + 3, privacyIndex - termsIndex - 3));
            Hyperlink privacyLink = new Hyperlink(new Run(Calmedor.Localization.ResourceNames.Settings_PrivacyPolicyTitle.ToString()));
            SetElementStyle(privacyLink, linkStyle);
            // Uses the same data context as the terms link, reached through the helpers; the
            // privacy link is appended last.
            SetHyperlinkCommand(privacyLink, GetPrivacyPolicyCommand((FreeAccount2.IFreeAccountState)(GetDataContext(this))));
            ((InlineCollection)(GetTextBlockInlines(termsTextBlock))).Add(privacyLink);
        }

        internal static void PrepareLegalModules() {
            Startup5.Bootstrap2.Run2();
        }

        internal static void AttachLoadedHandler(object reference, object handler) {
            ((System.Windows.FrameworkElement)(reference)).Loaded += ((RoutedEventHandler)(handler));
        }

        internal static bool IsTermsViewNull() {
            return (currentTermsView == null);
        }

        internal static TermsView GetTermsView() {
            return ((TermsView)(currentTermsView));
        }

        internal static object GetTermsResource(int fileIndex) {
            return ResourceLoader.StringResources.GetString(fileIndex);
        }

        internal static object CreateTermsDelegate(System.Type type, object obj, object name) {
            return System.Delegate.CreateDelegate(type, obj, ((string)(name)));
        }

        internal static object GetTextBlockInlines(object obj) {
            return ((System.Windows.Controls.TextBlock)(obj)).Inlines;
        }

        internal static void ClearInlines(object obj) {
            ((System.Windows.Documents.TextElementCollection<System.Windows.Documents.Inline>)(obj)).Clear();
        }

        internal static object GetIntroTermsText() {
            return Calmedor.Localization.ResourceNames.Intro_Terms;
        }

        internal static int IndexOfText(object obj, object obj0, System.StringComparison type) {
            return ((string)(obj)).IndexOf(((string)(obj0)), type);
        }

        internal static void SetHyperlinkCommand(object obj, object obj0) {
            ((System.Windows.Documents.Hyperlink)(obj)).Command = ((System.Windows.Input.ICommand)(obj0));
        }

        internal static object SubstringOf(object obj, int startIndex, int length) {
            return ((string)(obj)).Substring(startIndex, length);
        }

        internal static void AddInlineText(object obj, object obj0) {
            ((System.Windows.Documents.InlineCollection)(obj)).Add(((string)(obj0)));
        }

        internal static void SetElementStyle(object obj, object obj0) {
            ((System.Windows.FrameworkContentElement)(obj)).Style = ((System.Windows.Style)(obj0));
        }

        internal static object GetDataContext(object obj) {
            return ((System.Windows.FrameworkElement)(obj)).DataContext;
        }

        internal static object GetPrivacyPolicyCommand(object obj) {
            return ((FreeAccount2.IFreeAccountState)(obj)).CommandPrivacyPolicy;
        }
    }
}
