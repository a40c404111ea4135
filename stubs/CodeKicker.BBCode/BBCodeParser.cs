// Stand-in for the CodeKicker.BBCode library (BBCode to HTML), which no registry here serves. Written from
// the GUI's calls (Messages/Formatted/BbCodeMessageItem.cs): a parser built from the tags it is given turns
// BBCode into HTML. Tag templates hold "${content}" for the tag's inner text and "${<attribute id>}" for an
// attribute's value; text and values are HTML-encoded; unknown or unmatched tags stay as text.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using CodeKicker.BBCode.SyntaxTree;

namespace CodeKicker.BBCode
{
    public class BBAttribute
    {
        /// <param name="id">The name the tag's templates use for the value.</param>
        /// <param name="name">The attribute's name in BBCode; "" is the value written as [tag=value].</param>
        public BBAttribute(string id, string name)
        {
            ID = id;
            Name = name;
        }

        public string ID { get; }

        public string Name { get; }
    }

    public class BBTag
    {
        public BBTag(string name, string openTagTemplate, string closeTagTemplate, params BBAttribute[] attributes)
            : this(name, openTagTemplate, closeTagTemplate, true, true, attributes)
        {
        }

        /// <param name="autoRenderContent">True: the inner BBCode is rendered between the two templates.
        /// False: it is left out there and only offered to the templates as "${content}".</param>
        /// <param name="requiresClosingTag">False: the tag ends at the next tag of the same name or
        /// at the end of its parent, like a list item.</param>
        public BBTag(string name, string openTagTemplate, string closeTagTemplate, bool autoRenderContent, bool requiresClosingTag, params BBAttribute[] attributes)
        {
            Name = name;
            OpenTagTemplate = openTagTemplate;
            CloseTagTemplate = closeTagTemplate;
            AutoRenderContent = autoRenderContent;
            RequiresClosingTag = requiresClosingTag;
            Attributes = attributes ?? new BBAttribute[0];
        }

        public string Name { get; }
        public string OpenTagTemplate { get; }
        public string CloseTagTemplate { get; }
        public bool AutoRenderContent { get; }
        public bool RequiresClosingTag { get; }
        public BBAttribute[] Attributes { get; }
    }

    public class BBCodeParser
    {
        private readonly Dictionary<string, BBTag> _tags;

        public BBCodeParser(IList<BBTag> tags)
        {
            _tags = new Dictionary<string, BBTag>(StringComparer.OrdinalIgnoreCase);
            foreach (var tag in tags)
                _tags[tag.Name] = tag;
        }

        public string ToHtml(string bbCode)
        {
            return ParseSyntaxTree(bbCode).ToHtml();
        }

        public SequenceNode ParseSyntaxTree(string bbCode)
        {
            var root = new SequenceNode();
            var open = new List<TagNode>();
            var text = new StringBuilder();
            bbCode = bbCode ?? "";
            var pos = 0;
            while (pos < bbCode.Length)
            {
                var end = bbCode[pos] == '[' ? bbCode.IndexOf(']', pos) : -1;
                if (end > pos && TryReadTag(bbCode.Substring(pos + 1, end - pos - 1), out var tag, out var closing, out var values))
                {
                    if (closing)
                    {
                        var index = open.FindLastIndex(n => n.Tag == tag);
                        if (index >= 0)
                        {
                            Flush(text, root, open);
                            open.RemoveRange(index, open.Count - index);
                            pos = end + 1;
                            continue;
                        }
                    }
                    else
                    {
                        Flush(text, root, open);
                        // A tag that needs no closing tag ends where the next one of its name starts.
                        var sibling = open.FindLastIndex(n => n.Tag == tag && !tag.RequiresClosingTag);
                        if (sibling >= 0)
                            open.RemoveRange(sibling, open.Count - sibling);
                        var node = new TagNode(tag, values);
                        (open.Count > 0 ? open[open.Count - 1].SubNodes : root.SubNodes).Add(node);
                        open.Add(node);
                        pos = end + 1;
                        continue;
                    }
                }
                text.Append(bbCode[pos]);
                pos++;
            }
            Flush(text, root, open);
            return root;
        }

        private static void Flush(StringBuilder text, SequenceNode root, List<TagNode> open)
        {
            if (text.Length == 0) return;
            (open.Count > 0 ? open[open.Count - 1].SubNodes : root.SubNodes).Add(new TextNode(text.ToString()));
            text.Clear();
        }

        private bool TryReadTag(string inner, out BBTag tag, out bool closing, out Dictionary<BBAttribute, string> values)
        {
            tag = null;
            values = new Dictionary<BBAttribute, string>();
            closing = inner.StartsWith("/");
            if (closing)
                return _tags.TryGetValue(inner.Substring(1).Trim(), out tag);

            var nameEnd = inner.IndexOfAny(new[] { '=', ' ' });
            var name = nameEnd < 0 ? inner : inner.Substring(0, nameEnd);
            if (!_tags.TryGetValue(name, out tag))
                return false;
            if (nameEnd < 0)
                return true;

            var rest = inner.Substring(nameEnd);
            if (rest.StartsWith("="))
            {
                var attribute = tag.Attributes.FirstOrDefault(a => a.Name == "");
                if (attribute == null) return false;
                values[attribute] = Unquote(rest.Substring(1));
                return true;
            }
            foreach (var part in rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var eq = part.IndexOf('=');
                if (eq <= 0) return false;
                var attribute = tag.Attributes.FirstOrDefault(a => a.Name == part.Substring(0, eq));
                if (attribute == null) return false;
                values[attribute] = Unquote(part.Substring(eq + 1));
            }
            return true;
        }

        private static string Unquote(string value)
        {
            value = value.Trim();
            return value.Length >= 2 && (value[0] == '"' || value[0] == '\'') && value[value.Length - 1] == value[0]
                ? value.Substring(1, value.Length - 2)
                : value;
        }
    }
}

namespace CodeKicker.BBCode.SyntaxTree
{
    public abstract class SyntaxTreeNode
    {
        public List<SyntaxTreeNode> SubNodes { get; } = new List<SyntaxTreeNode>();

        public abstract string ToHtml();
    }

    public class SequenceNode : SyntaxTreeNode
    {
        public override string ToHtml() => string.Concat(SubNodes.Select(n => n.ToHtml()));
    }

    public class TextNode : SyntaxTreeNode
    {
        public TextNode(string text)
        {
            Text = text;
        }

        public string Text { get; }

        public override string ToHtml() => WebUtility.HtmlEncode(Text);
    }

    public class TagNode : SyntaxTreeNode
    {
        public TagNode(BBTag tag, IDictionary<BBAttribute, string> attributeValues)
        {
            Tag = tag;
            AttributeValues = attributeValues;
        }

        public BBTag Tag { get; }

        public IDictionary<BBAttribute, string> AttributeValues { get; }

        public override string ToHtml()
        {
            var content = string.Concat(SubNodes.Select(n => n.ToHtml()));
            var html = Fill(Tag.OpenTagTemplate, content);
            if (Tag.AutoRenderContent)
                html += content;
            return html + Fill(Tag.CloseTagTemplate, content);
        }

        private string Fill(string template, string content)
        {
            var result = (template ?? "").Replace("${content}", content);
            // Several attributes may share one id (say [url=x] and [url href=x]): whichever was written fills it.
            foreach (var id in Tag.Attributes.Select(a => a.ID).Distinct())
            {
                var value = Tag.Attributes.Where(a => a.ID == id && AttributeValues.ContainsKey(a)).Select(a => AttributeValues[a]).FirstOrDefault();
                result = result.Replace("${" + id + "}", WebUtility.HtmlEncode(value ?? ""));
            }
            return result;
        }
    }
}
