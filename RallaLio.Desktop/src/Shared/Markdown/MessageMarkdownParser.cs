/*
 * Parses message text with a shared Markdig pipeline and walks the block tree recursively, turning
 * blocks into flat MessageMarkdownBlock entries in document order. Parse hands each top-level
 * block to Add with an empty prefix. Add dispatches on block type, grows the prefix with list and
 * quote markers as it descends, and sends headings and paragraphs to AddText. AddText builds
 * styled spans through AddInlines, which carries bold and italic flags down through nested
 * emphasis. The output list passed down the calls is the only state they share.
 */
using Markdig;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using RallaLio.Desktop.Shared.Controls;

namespace RallaLio.Desktop.Shared.Markdown;

/// <summary>
/// Turns a message's Markdown into flat blocks for the message view: code blocks keep their text,
/// every other block becomes one text block of styled runs. Lists and quotes are flattened with
/// their markers ("• ", "1. ", "│ ") in front of the text.
/// </summary>
internal static class MessageMarkdownParser
{
    /// <summary>
    /// Built once and reused by every call; no extensions are added, so only core Markdown syntax
    /// is recognized.
    /// </summary>
    private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder().Build();

    public static IReadOnlyList<MessageMarkdownBlock> Parse(string text)
    {
        var blocks = new List<MessageMarkdownBlock>();
        foreach (var block in Markdig.Markdown.Parse(text, Pipeline))
        {
            Add(block, string.Empty, blocks);
        }

        return blocks;
    }

    private static void Add(Block block, string prefix, List<MessageMarkdownBlock> blocks)
    {
        switch (block)
        {
            // This case must stay above CodeBlock, because FencedCodeBlock derives from it and
            // would otherwise lose its info string.
            case FencedCodeBlock fenced:
                blocks.Add(new(MessageBlockKind.Code, fenced.Lines.ToString(), string.IsNullOrWhiteSpace(fenced.Info) ? null : fenced.Info, null));
                break;
            case CodeBlock code:
                blocks.Add(new(MessageBlockKind.Code, code.Lines.ToString(), null, null));
                break;
            case HeadingBlock heading:
                // Headings of every level become the same bold text block; the level is dropped.
                AddText(prefix, heading.Inline, true, blocks);
                break;
            case ParagraphBlock paragraph:
                AddText(prefix, paragraph.Inline, false, blocks);
                break;
            case ListBlock list:
                // OrderedStart is text, so a list beginning "3)" numbers its items "3) ", "4) ",
                // and so on; a missing or unparsable start counts from 1.
                var number = int.TryParse(list.OrderedStart, out var start) ? start : 1;
                foreach (var item in list.OfType<ListItemBlock>())
                {
                    var marker = list.IsOrdered ? $"{number++}{list.OrderedDelimiter} " : "• ";
                    var first = true;
                    foreach (var child in item)
                    {
                        // Only an item's first child block shows the marker; later children get
                        // spaces of the same width ("1. " gives three spaces), so they line up
                        // under the text.
                        Add(child, prefix + (first ? marker : new string(' ', marker.Length)), blocks);
                        first = false;
                    }
                }
                break;
            case QuoteBlock quote:
                foreach (var child in quote)
                {
                    // Nested quotes stack their bars: two levels give "│ │ " before the text.
                    Add(child, prefix + "│ ", blocks);
                }
                break;
            case ThematicBreakBlock:
                // The rule ignores the prefix, so a break inside a list or quote loses its
                // markers.
                blocks.Add(new(MessageBlockKind.Text, "———", null, [new("———")]));
                break;
            // Any other leaf with source lines keeps its raw text as one unstyled span; leaves
            // that are blank or have no lines produce nothing.
            case LeafBlock leaf when leaf.Lines.Count > 0:
                var raw = leaf.Lines.ToString();
                if (!string.IsNullOrWhiteSpace(raw))
                {
                    blocks.Add(new(MessageBlockKind.Text, prefix + raw, null, [new(prefix + raw)]));
                }
                break;
            // Other containers pass the prefix through unchanged to their children.
            case ContainerBlock container:
                foreach (var child in container)
                {
                    Add(child, prefix, blocks);
                }
                break;
        }
    }

    private static void AddText(string prefix, ContainerInline? inline, bool bold, List<MessageMarkdownBlock> blocks)
    {
        var spans = new List<MessageTextSpan>();
        if (prefix.Length > 0)
        {
            // The prefix is a separate unstyled span, so list and quote markers never take a
            // heading's bold.
            spans.Add(new(prefix));
        }

        if (inline is not null)
        {
            AddInlines(inline, bold, false, spans);
        }

        var text = string.Concat(spans.Select(span => span.Text));
        // Whitespace-only results are dropped, but a visible marker such as "• " counts as text
        // and keeps the block.
        if (!string.IsNullOrWhiteSpace(text))
        {
            blocks.Add(new(MessageBlockKind.Text, text, null, spans));
        }
    }

    private static void AddInlines(ContainerInline container, bool bold, bool italic, List<MessageTextSpan> spans)
    {
        foreach (var inline in container)
        {
            switch (inline)
            {
                case LiteralInline literal:
                    spans.Add(new(literal.Content.ToString(), bold, italic));
                    break;
                case CodeInline code:
                    spans.Add(new(code.Content, bold, italic, true));
                    break;
                case LineBreakInline:
                    spans.Add(new("\n", bold, italic));
                    break;
                case EmphasisInline emphasis:
                    // Two or more delimiters turn bold on and exactly one turns italic on; flags
                    // only add up while descending, so in "*a **b** c*" the b is both.
                    AddInlines(emphasis, bold || emphasis.DelimiterCount >= 2, italic || emphasis.DelimiterCount == 1, spans);
                    break;
                case AutolinkInline autolink:
                    spans.Add(new(autolink.Url, bold, italic));
                    break;
                case HtmlInline html:
                    spans.Add(new(html.Tag, bold, italic));
                    break;
                case HtmlEntityInline entity:
                    spans.Add(new(entity.Transcoded.ToString(), bold, italic));
                    break;
                // Other containers, such as links, are flattened into their text with the current
                // style; link targets are not kept.
                case ContainerInline nested:
                    AddInlines(nested, bold, italic, spans);
                    break;
            }
        }
    }
}
