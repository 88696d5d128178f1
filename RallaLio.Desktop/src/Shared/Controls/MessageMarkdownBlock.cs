using System.Collections.Generic;

namespace RallaLio.Desktop.Shared.Controls;

/// <summary>
/// A single block-level element produced by the markdown parser.
///
/// Kind     — the kind of block.
/// Text     — the raw text of the block.
/// Language — the language of a code block, if any.
/// Spans    — list of <see cref="MessageTextSpan"/> containing the inline runs
///            for this block, if any.
/// </summary>
internal sealed record MessageMarkdownBlock(
    MessageBlockKind Kind,
    string Text,
    string? Language,
    IReadOnlyList<MessageTextSpan>? Spans);
