namespace RallaLio.Desktop.Shared.Controls;

/// <summary>
/// A run of text within a single markdown block, plus the inline styles to
/// apply.
/// </summary>
internal sealed record MessageTextSpan(
    string Text,
    bool Bold = false,
    bool Italic = false,
    bool Code = false);
