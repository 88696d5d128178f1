/*
 * Checks two text helpers used by the chat message view. LatexPreviewFormatter.Format returns a
 * preview string and a flag that says whether any formula was rewritten.
 * MessageMarkdownParser.Parse returns an ordered list of blocks with optional styled spans. Each
 * test feeds one input that holds several cases and asserts the exact result.
 */
using RallaLio.Desktop.Shared.Controls;
using RallaLio.Desktop.Shared.Markdown;

namespace RallaLio.Tests.Desktop.Chat;

/// <summary>
/// The rules the message view rests on: LaTeX made readable outside code, Markdown split into
/// text and code blocks.
/// </summary>
public sealed class ChatRulesTests
{
    [Fact]
    public void Formulas_become_readable_text_but_code_and_unfinished_formulas_stay()
    {
        // The input mixes an inline \( \) formula, inline code with a dollar sign, a bare price, a
        // display $$ formula and an unclosed $ formula, so one call covers both converted and
        // untouched cases.
        var (preview, found) = LatexPreviewFormatter.Format(
            @"Итого \(\frac{n}{2} \cdot x^{2}\), а `$HOME` и цена $5 — нет. $$\sum_{i} a_i \le \infty$$ и $\alpha");

        Assert.True(found);
        // The display formula is set on its own line between newlines. The inline-code dollar, the
        // "$5" price and the trailing "$\alpha" with no closing dollar stay as typed.
        Assert.Equal("Итого (n)/(2) · x², а `$HOME` и цена $5 — нет. \n∑ᵢ aᵢ ≤ ∞\n и $\\alpha", preview);
        // With no formula, the input comes back unchanged and the flag is false.
        Assert.Equal(("plain text", false), LatexPreviewFormatter.Format("plain text"));
    }

    [Fact]
    public void Markdown_splits_into_styled_text_blocks_and_code_blocks()
    {
        var blocks = MessageMarkdownParser.Parse("# Итог\n\nСначала **важно**, потом `код`.\n\n- один\n- два\n\n```csharp\nvar x = 1;\n```");

        // Collection checks both count and order: heading, paragraph, each list item as its own
        // block, then the fenced code.
        Assert.Collection(blocks,
            heading => Assert.True(Assert.Single(heading.Spans!).Bold),
            paragraph =>
            {
                // Markup markers are stripped from Text, so bold and code styling survive only on
                // the spans.
                Assert.Equal("Сначала важно, потом код.", paragraph.Text);
                Assert.Contains(paragraph.Spans!, span => span is { Text: "важно", Bold: true });
                Assert.Contains(paragraph.Spans!, span => span is { Text: "код", Code: true });
            },
            first => Assert.Equal("• один", first.Text),
            second => Assert.Equal("• два", second.Text),
            code =>
            {
                Assert.Equal(MessageBlockKind.Code, code.Kind);
                Assert.Equal("csharp", code.Language);
                // TrimEnd, because the code text may keep the line break before the closing fence.
                Assert.Equal("var x = 1;", code.Text.TrimEnd());
            });
    }
}
