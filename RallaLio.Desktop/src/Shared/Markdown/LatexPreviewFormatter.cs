using System.Text;
using System.Text.RegularExpressions;

namespace RallaLio.Desktop.Shared.Markdown;

/// <summary>
/// Makes LaTeX in an answer readable as plain text: $…$ and \(…\) become inline text, $$…$$ and
/// \[…\] a line of their own, and common commands their Unicode signs (\frac{a}{b} gives
/// (a)/(b), x^{2} gives x², \alpha gives α). Code spans and fenced code are left untouched, and a
/// formula whose closing delimiter has not streamed in yet stays as it is until it arrives.
/// </summary>
internal static partial class LatexPreviewFormatter
{
    private static readonly Dictionary<string, string> Symbols = new(StringComparer.Ordinal)
    {
        ["cdot"] = "·", ["times"] = "×", ["div"] = "÷", ["pm"] = "±", ["mp"] = "∓",
        ["le"] = "≤", ["leq"] = "≤", ["ge"] = "≥", ["geq"] = "≥", ["neq"] = "≠", ["ne"] = "≠",
        ["approx"] = "≈", ["equiv"] = "≡", ["sim"] = "∼", ["infty"] = "∞", ["sum"] = "∑", ["prod"] = "∏",
        ["int"] = "∫", ["to"] = "→", ["rightarrow"] = "→", ["leftarrow"] = "←", ["Rightarrow"] = "⇒",
        ["Leftarrow"] = "⇐", ["iff"] = "⇔", ["implies"] = "⇒", ["in"] = "∈", ["notin"] = "∉",
        ["subset"] = "⊂", ["subseteq"] = "⊆", ["cup"] = "∪", ["cap"] = "∩", ["emptyset"] = "∅",
        ["forall"] = "∀", ["exists"] = "∃", ["partial"] = "∂", ["nabla"] = "∇", ["neg"] = "¬",
        ["land"] = "∧", ["lor"] = "∨", ["ldots"] = "…", ["cdots"] = "⋯", ["dots"] = "…",
        ["circ"] = "∘", ["deg"] = "°", ["log"] = "log", ["ln"] = "ln", ["lg"] = "lg", ["sin"] = "sin",
        ["cos"] = "cos", ["tan"] = "tan", ["max"] = "max", ["min"] = "min", ["lim"] = "lim",
        ["alpha"] = "α", ["beta"] = "β", ["gamma"] = "γ", ["delta"] = "δ", ["epsilon"] = "ε",
        ["varepsilon"] = "ε", ["zeta"] = "ζ", ["eta"] = "η", ["theta"] = "θ", ["iota"] = "ι",
        ["kappa"] = "κ", ["lambda"] = "λ", ["mu"] = "μ", ["nu"] = "ν", ["xi"] = "ξ", ["pi"] = "π",
        ["rho"] = "ρ", ["sigma"] = "σ", ["tau"] = "τ", ["phi"] = "φ", ["varphi"] = "φ", ["chi"] = "χ",
        ["psi"] = "ψ", ["omega"] = "ω", ["Gamma"] = "Γ", ["Delta"] = "Δ", ["Theta"] = "Θ",
        ["Lambda"] = "Λ", ["Pi"] = "Π", ["Sigma"] = "Σ", ["Phi"] = "Φ", ["Psi"] = "Ψ", ["Omega"] = "Ω",
        ["left"] = "", ["right"] = "", ["displaystyle"] = "", ["quad"] = " ", ["qquad"] = "  ",
        ["lfloor"] = "⌊", ["rfloor"] = "⌋", ["lceil"] = "⌈", ["rceil"] = "⌉", ["mid"] = "|",
        ["{"] = "{", ["}"] = "}", ["%"] = "%", ["$"] = "$", ["_"] = "_", ["&"] = "&", ["#"] = "#",
        [","] = " ", [";"] = " ", [":"] = " ", ["!"] = "", ["\\"] = "\n"
    };

    /// <summary>
    /// Source and target characters pair up by index, so each pair of strings must stay the same
    /// length.
    /// </summary>
    private const string SuperscriptSource = "0123456789+-=()niabcdehklmoprstuvwxyz";
    private const string SuperscriptTarget = "⁰¹²³⁴⁵⁶⁷⁸⁹⁺⁻⁼⁽⁾ⁿⁱᵃᵇᶜᵈᵉʰᵏˡᵐᵒᵖʳˢᵗᵘᵛʷˣʸᶻ";
    private const string SubscriptSource = "0123456789+-=()aehijklmnoprstuvx";
    private const string SubscriptTarget = "₀₁₂₃₄₅₆₇₈₉₊₋₌₍₎ₐₑₕᵢⱼₖₗₘₙₒₚᵣₛₜᵤᵥₓ";

    /// <summary>
    /// Returns the readable text and whether any formula was found.
    /// </summary>
    public static (string Preview, bool ContainsFormula) Format(string text)
    {
        // Without '$' or '\' no formula can be present, so the text is returned as it is.
        if (text.IndexOf('$') < 0 && text.IndexOf('\\') < 0)
        {
            return (text, false);
        }

        var result = new StringBuilder(text.Length);
        var found = false;
        var position = 0;
        // Code is copied unchanged, and only the prose between code matches is formatted.
        foreach (Match code in CodePattern().Matches(text))
        {
            result.Append(FormatProse(text[position..code.Index], ref found));
            result.Append(code.Value);
            position = code.Index + code.Length;
        }

        result.Append(FormatProse(text[position..], ref found));
        return (result.ToString(), found);
    }

    private static string FormatProse(string prose, ref bool found)
    {
        var any = false;
        // Display formulas go first so that "$$" is not read as two inline dollars.
        prose = DisplayPattern().Replace(prose, match =>
        {
            any = true;
            // Group 1 holds the content of "$$" and group 2 the content of "\[ \]".
            return "\n" + Readable(match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value) + "\n";
        });
        prose = InlinePattern().Replace(prose, match =>
        {
            any = true;
            return Readable(match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value);
        });
        found |= any;
        return prose;
    }

    private static string Readable(string tex)
    {
        var text = tex.Trim();
        // The patterns accept no braces inside, so the innermost command is rewritten first.
        // \frac{\frac{a}{b}}{c} needs two passes to give ((a)/(b))/(c).
        string previous;
        do
        {
            previous = text;
            text = FractionPattern().Replace(text, match => $"({match.Groups[1].Value})/({match.Groups[2].Value})");
            text = RootPattern().Replace(text, match => $"√({match.Groups[1].Value})");
            text = TextCommandPattern().Replace(text, match => match.Groups[1].Value);
        }
        while (text != previous);

        // A script is mapped only if every character has a Unicode form. x^{2n} gives x²ⁿ, but
        // x^{q} gives x^(q).
        text = ScriptPattern().Replace(text, match =>
        {
            var value = match.Groups[2].Success ? match.Groups[2].Value : match.Groups[3].Value;
            var superscript = match.Groups[1].Value == "^";
            return Map(value, superscript ? SuperscriptSource : SubscriptSource, superscript ? SuperscriptTarget : SubscriptTarget)
                ?? (superscript ? "^(" + value + ")" : "_(" + value + ")");
        });
        // An unknown command keeps its name without the backslash, so \foo becomes foo.
        text = CommandPattern().Replace(text, match =>
            Symbols.TryGetValue(match.Groups[1].Value, out var symbol) ? symbol : match.Groups[1].Value);
        // Leftover grouping braces go last; escaped braces were already turned into literal ones
        // above, so those are removed as well.
        return text.Replace("{", string.Empty, StringComparison.Ordinal)
            .Replace("}", string.Empty, StringComparison.Ordinal);
    }

    private static string? Map(string value, string source, string target)
    {
        var mapped = new StringBuilder(value.Length);
        foreach (var character in value)
        {
            var index = source.IndexOf(character);
            if (index < 0)
            {
                return null;
            }

            mapped.Append(target[index]);
        }

        return mapped.ToString();
    }

    /// <summary>
    /// An unclosed fence runs to the end of the text, so code still streaming in is never
    /// formatted.
    /// </summary>
    [GeneratedRegex(@"```[\s\S]*?(```|$)|`[^`\n]*`")]
    private static partial Regex CodePattern();

    [GeneratedRegex(@"\$\$([\s\S]+?)\$\$|\\\[([\s\S]+?)\\\]")]
    private static partial Regex DisplayPattern();

    /// <summary>
    /// A single '$' pair needs no space just inside either dollar, no line break, and no word
    /// character or '$' just outside. So "$5 and $10" stays as it is.
    /// </summary>
    [GeneratedRegex(@"\\\((.+?)\\\)|(?<![\\$\w])\$(?![\s$])([^$\n]+?)(?<!\s)\$(?![\w$])")]
    private static partial Regex InlinePattern();

    /// <summary>
    /// Also matches \dfrac and \tfrac.
    /// </summary>
    [GeneratedRegex(@"\\[dt]?frac\s*\{([^{}]*)\}\s*\{([^{}]*)\}")]
    private static partial Regex FractionPattern();

    [GeneratedRegex(@"\\sqrt\s*\{([^{}]*)\}")]
    private static partial Regex RootPattern();

    [GeneratedRegex(@"\\(?:text|mathrm|mathbf|mathit|operatorname|textbf)\s*\{([^{}]*)\}")]
    private static partial Regex TextCommandPattern();

    [GeneratedRegex(@"([\^_])(?:\{([^{}]*)\}|([A-Za-z0-9]))")]
    private static partial Regex ScriptPattern();

    [GeneratedRegex(@"\\([A-Za-z]+|[{}%$_&#,;:!\\])")]
    private static partial Regex CommandPattern();
}
