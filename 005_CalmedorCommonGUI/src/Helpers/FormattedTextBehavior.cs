/*
 * Renders a lightweight tag markup string, set through the FormattedText attached property, as WPF
 * inlines of a TextBlock. When the property changes, the callback clears the block's inlines and
 * hands the string to CreateInlinesSpan. CreateInlinesSpan splits the string into plain and tagged
 * segments with ParseAttributesInParshedText, which relies on TryParseAttributesInParshedText to
 * match each opening tag with its closing tag. Each tagged segment is then wrapped in Bold,
 * Italic, Underline, Hyperlink or LineBreak, or given a Style resource named after the tag, and
 * its inner text is converted recursively. Segments whose tag cannot be matched or resolved are
 * shown as literal text.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace Calmedor.Common.GUI.Helpers
{
    public abstract class FormattedTextBehavior
    {
        /// <summary>
        /// Attached DependencyProperty which enables display the formatted text.
        /// </summary>
        public static readonly DependencyProperty FormattedTextProperty = DependencyProperty.RegisterAttached(
            "FormattedText", typeof(string), typeof(FormattedTextBehavior),
            new UIPropertyMetadata("", new PropertyChangedCallback(OnFormattedTextChanged)));

        /// <summary>
        /// Gets the text.
        /// </summary>
        /// <param name="element">Dependency object.</param>
        /// <returns>Returns the formatted text.</returns>
        public static string GetFormattedText(DependencyObject element)
        {
            return (string)element.GetValue(FormattedTextProperty);
        }

        /// <summary>
        /// Sets the text.
        /// </summary>
        /// <param name="element">Dependency object.</param>
        /// <param name="value">Formatted text.</param>
        public static void SetFormattedText(DependencyObject element, string value)
        {
            element.SetValue(FormattedTextProperty, value);
        }

        /// <summary>
        /// Parse formatted text on tags.
        /// </summary>
        /// <param name="text">Text in bracers</param>
        /// <param name="source">Source for style.</param>
        /// <returns>Span with formatted.</returns>
        private static Inline CreateInlinesSpan(object text, object source)
        {
            // Splits the text into plain runs and complete tagged segments; null or empty text
            // gives no parts, so the method falls through and returns an empty Span.
            var parts = ParseAttributesInParshedText(text);

            // A single part is either plain text or one tagged segment that spans the whole
            // string, which is the base case of the recursion.
            if (parts.Length == 1)
            {
                var part = parts[0];

                // Fails when the part has no '<', no '>' after it or no matching closing tag, so
                // the text is kept verbatim.
                if (!TryParseAttributesInParshedText(part, out var tag, out var start, out var end))
                {
                    return new Run(part);
                }

                // A self-closing tag has no content, while other tags have both the opening tag
                // and the closing tag, which is one character longer, cut off: for "<b>hi</b>"
                // (length 9, tag length 3) the content is Substring(3, 9 - 1 - 6) = "hi".
                var content = tag.Length == end - start
                    ? null
                    : part.Substring(tag.Length, part.Length - 1 - tag.Length * 2);

                // Only the switch and the resource key use the lowercased tag; pairing with the
                // closing tag uses exact, case-sensitive text.
                var lowerTag = tag.ToLower();

                switch (lowerTag)
                {
                    case "<a>":
                        return new Hyperlink(CreateInlinesSpan(content, source));
                    case "<b>":
                    case "<bold>":
                        return new Bold(CreateInlinesSpan(content, source));
                    case "<semibold>":
                    {
                        var semiBold = CreateInlinesSpan(content, source);
                        semiBold.FontWeight = FontWeights.SemiBold;
                        return semiBold;
                    }
                    case "<i>":
                    case "<italic>":
                        return new Italic(CreateInlinesSpan(content, source));
                    case "<u>":
                    case "<underline>":
                        return new Underline(CreateInlinesSpan(content, source));
                    case "<br/>":
                        return new LineBreak();
                }

                // Any other tag is looked up as a resource from the TextBlock, keyed by the
                // lowercased name between the brackets, so "<Header>" looks up "header"; a hit
                // that is a Style is applied to the recursively built content.
                if (lowerTag.StartsWith("<"))
                {
                    var style = ((FrameworkElement)source).TryFindResource(lowerTag.Substring(1, lowerTag.Length - 2)) as Style;
                    if (style != null)
                    {
                        var styled = CreateInlinesSpan(content, source);
                        styled.Style = style;
                        return styled;
                    }
                }

                // Unknown tags without a matching Style are shown with their markup as literal
                // text.
                return new Run(part);
            }

            // Several parts are converted one by one and collected under one Span; every part is
            // shorter than the input, so the recursion ends.
            var span = new Span();
            for (var index = 0; index < parts.Length; index++)
            {
                span.Inlines.Add(CreateInlinesSpan(parts[index], source));
            }

            return span;
        }

        /// <summary>
        /// Parses the text in braces.
        /// </summary>
        /// <param name="text">String with formatted text.</param>
        /// <param name="tag">Opening tag found in the text.</param>
        /// <param name="start">Index where the tag starts.</param>
        /// <param name="end">Index after the matching closing tag.</param>
        /// <returns>If true, parse was successful.</returns>
        private static bool TryParseAttributesInParshedText(object text, out string tag, out int start, out int end)
        {
            var value = (string)text;

            tag = null;
            end = -1;
            // Only the first '<' is considered, and the tag is everything up to the next '>',
            // including any attributes.
            start = value.IndexOf("<", StringComparison.Ordinal);
            var tagEnd = start < 0 ? -1 : value.IndexOf(">", start, StringComparison.Ordinal);

            if (start < 0)
            {
                return false;
            }

            if (tagEnd < 0)
            {
                return false;
            }

            tag = value.Substring(start, tagEnd - start + 1);

            // Self-closing tags such as "<br/>" need no partner and end right after themselves.
            if (tag.EndsWith("/>"))
            {
                end = start + tag.Length;
                return true;
            }

            // The closing tag is built by inserting '/' after '<', so "<b>" becomes "</b>".
            var closingTag = tag.Insert(1, "/");
            var depth = 0;
            var position = 0;

            // Walks the string from its beginning, raising the depth for each opening tag and
            // lowering it for each closing tag, so that nested tags of the same name pair
            // correctly; the first opening match is the tag found at start, since no '<' precedes
            // it.
            while (true)
            {
                var openIndex = value.IndexOf(tag, position, StringComparison.Ordinal);
                var closeIndex = value.IndexOf(closingTag, position, StringComparison.Ordinal);

                // An opening tag counts only if it comes before the next closing tag; a missing
                // closing tag (-1) sends control to the else branch.
                if (openIndex >= 0 && openIndex < closeIndex)
                {
                    depth++;
                    position = openIndex + tag.Length;
                }
                else
                {
                    // No closing tag left, or a closing tag with nothing open, means the segment
                    // is unbalanced.
                    if (closeIndex < 0 || depth <= 0)
                    {
                        return false;
                    }

                    depth--;
                    position = closeIndex + closingTag.Length;
                }

                // Depth back at zero marks the end of the outermost pair: for "<b>x<b>y</b></b>"
                // the depth goes 1, 2, 1, 0 and end is 16.
                if (depth <= 0)
                {
                    end = position;
                    return true;
                }
            }
        }

        /// <summary>
        /// Parses the text in braces.
        /// </summary>
        /// <param name="text">String with formatted text.</param>
        /// <returns>Array with formatted text.</returns>
        private static string[] ParseAttributesInParshedText(object text)
        {
            var parts = new List<string>();
            // Consumes the text from the left, adding any plain prefix, then the matched tagged
            // segment, and continuing with the remainder after it.
            while (!string.IsNullOrEmpty((string)text))
            {
                if (TryParseAttributesInParshedText(text, out _, out var start, out var end))
                {
                    if (start > 0)
                    {
                        parts.Add(((string)text).Substring(0, start));
                    }

                    parts.Add(((string)text).Substring(start, end - start));

                    text = ((string)text).Substring(end);
                }
                else
                {
                    // Once no complete tag is left, the whole remainder, including any plain text
                    // before an unmatched '<', becomes one final part.
                    parts.Add((string)text);
                    text = null;
                }
            }

            return parts.ToArray();
        }

        /// <summary>
        /// Method Changing text.
        /// </summary>
        /// <param name="dependencyObject">Dependency object.</param>
        /// <param name="args">Dependency property changed event handler.</param>
        private static void OnFormattedTextChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
        {
            // Compares the values as objects, so the check is by reference rather than by string
            // content.
            if (args.OldValue != args.NewValue)
            {
                var text = (string)args.NewValue;
                var textBlock = (TextBlock)dependencyObject;

                // Existing inlines are removed first so that each change replaces the rendered
                // text instead of appending to it.
                if (textBlock.Inlines.Count > 0)
                {
                    textBlock.Inlines.Clear();
                }

                // The TextBlock is passed on as the source for the Style resource lookups.
                textBlock.Inlines.Add(CreateInlinesSpan(text, textBlock));
            }
        }
    }
}
