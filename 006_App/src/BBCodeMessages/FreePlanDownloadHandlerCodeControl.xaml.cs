/*
 * Renders a message's BBCode text as HTML. RawText and RenderBBCode read the same entry of the
 * message content's Texts. RenderBBCode passes that entry through one static parser, shared by
 * every instance, and wraps the resulting HTML between a fixed prefix and suffix.
 */
namespace BBCodeMessages
{
    using global::CodeKicker.BBCode;

    /// <summary>
    /// Message whose text is written in BBCode and shown as HTML.
    /// </summary>
    internal class BBCodeMessageViewModel : MessageViewModelBase
    {
        private const string TextKey = "";
        private const string HtmlPrefix = "";
        private const string HtmlSuffix = "";

        /// <summary>
        /// Built once for the class, and each BBTag maps one BBCode tag to its opening and closing
        /// HTML. For size, color and align, the value can be written as [tag=value] or as a named
        /// attribute, and it fills the ${...} placeholder, so [size=12] becomes a span with
        /// font-size:12px.
        /// </summary>
        private static readonly BBCodeParser BBcodeParser = new BBCodeParser(
            new[]
            {
                new BBTag("b", "<strong>", "</strong>"),
                new BBTag("i", "<em>", "</em>"),
                new BBTag("u", "<u>", "</u>"),
                new BBTag("strike", "<span style=\"text-decoration: line-through;\">", "</span>"),
                new BBTag("center", "<div align=\"center\">", "</div>", false, true),
                new BBTag("size", "<span style=\"font-size:${size}px;\">", "</span>", new BBAttribute("size", string.Empty), new BBAttribute("size", "size")),
                new BBTag("color", "<span style=\"color:${color};\">", "</span>", new BBAttribute("color", string.Empty), new BBAttribute("color", "color")),
                new BBTag("noparse", string.Empty, string.Empty, true, false),
                new BBTag("align", "<div align=\"${align}\">", "</div>", new BBAttribute("align", string.Empty), new BBAttribute("align", "align"))
            });

        /// <inheritdoc />
        public BBCodeMessageViewModel(MessageModel message, ComponentContext context)
            : base(message, context)
        {
        }

        /// <inheritdoc />
        public override string RawText
        {
            get
            {
                // Returns the stored BBCode without rendering it.
                return this.GetMessage().GetContent().Texts[TextKey];
            }
        }

        /// <summary>
        /// Renders the message text as HTML.
        /// </summary>
        public string RenderBBCode()
        {
            var raw = this.GetMessage().GetContent().Texts[TextKey];
            var html = BBcodeParser.ToHtml(raw);
            // The prefix and suffix are added around the parser's output, so they never go through
            // the parser.
            return HtmlPrefix + html + HtmlSuffix;
        }
    }
}
