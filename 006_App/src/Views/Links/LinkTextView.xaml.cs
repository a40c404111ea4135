/*
 * Renders an alert message body into a TextBlock, turning a tagged link section into a clickable
 * hyperlink whose command receives the embedded address. The work happens when the DataContext
 * changes, using tag strings read from the string resources.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using App.Support;
using ResourceLoader;

namespace Views.Links
{
  /// <summary>
  /// Interaction logic for LinkTextView.xaml
  /// </summary>
  public partial class LinkTextView : UserControl
  {
    public LinkTextView()
    {
      // Runs before the markup is built, since the handler reads its link tags from these
      // resources.
      StringResources.Initialize();
      InitializeComponent();
    }

    private void DataContext_Changed(object sender, DependencyPropertyChangedEventArgs e)
    {
      var vm = e.NewValue as IAlertMessage;
      // A DataContext that is not an IAlertMessage, including null, leaves the text as it is.
      if (vm == null) return;

      var raw = vm.Body;

      // URL.
      var linkBeginTag = StringResources.GetString(42812);
      var linkTextTag = StringResources.GetString(42828);
      var linkEndTag = StringResources.GetString(42834);

      var linkIndex = raw.IndexOf(linkBeginTag, StringComparison.OrdinalIgnoreCase);
      if (linkIndex < 0)
      {
        tbBody.Text = raw;
        return;
      }

      var head = raw.Substring(0, linkIndex);
      this.tbBody.Inlines.Add(head);
      tbBody.Text = head;

      var linkTextIdx = raw.IndexOf(linkTextTag, StringComparison.OrdinalIgnoreCase);
      // The address lies between the end of the begin tag and the text tag: a begin tag at 5 of
      // length 9 with the text tag at 20 gives Substring(14, 6).
      var linkHref = raw.Substring(linkIndex + linkBeginTag.Length, linkTextIdx - linkIndex - linkBeginTag.Length);
      var linkEnd = raw.IndexOf(linkEndTag, StringComparison.OrdinalIgnoreCase);

      var link = new Run(raw.Substring(linkTextIdx + 1, linkEnd - linkTextIdx - 1))
      {
        FontWeight = FontWeights.SemiBold,
        TextDecorations = { TextDecorations.Underline },
      };
      // Clicking the link runs the view model's navigate command with the address as its
      // parameter.
      this.tbBody.Inlines.Add(new Hyperlink(link)
      {
        Command = vm.CommandNavigate,
        CommandParameter = linkHref,
      });

      var rest = raw.Substring(linkEnd + linkEndTag.Length, raw.Length - linkEnd - linkEndTag.Length);
      // Nothing after the end tag means no trailing text is added.
      if (string.IsNullOrEmpty(rest)) return;

      this.tbBody.Inlines.Add(rest);
    }
  }
}
