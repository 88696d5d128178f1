/*
 * Holds the app-wide UI language, which is "ru" unless set to "en", and translates Russian source
 * strings into English through a dictionary merged from embedded JSON resources. Get and Format
 * translate at display time. Relocalize converts text already shown in either language, including
 * text built from format templates. SetLanguage notifies weakly held listeners first, then raises
 * PropertyChanged for all properties so bindings refresh.
 */
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RallaLio.Desktop.Shared.Localization;

public sealed class UiText : INotifyPropertyChanged
{
    public static UiText Current { get; } = new();
    public static string Language => Current.language;
    public string LanguageCode => language;
    /// <summary>
    /// en-US for English and ru-RU otherwise; Format uses it for numbers and dates.
    /// </summary>
    public static CultureInfo Culture => CultureInfo.GetCultureInfo(Language == "en" ? "en-US" : "ru-RU");
    private static readonly Lazy<Dictionary<string, string>> English = new(LoadEnglish);
    /// <summary>
    /// Matches composite format items such as {0}, {1,5} or {2:N0}; group 1 is the argument index.
    /// </summary>
    private static readonly Regex Placeholder = new(@"\{(\d+)(?:,[^}:]+)?(?::[^}]+)?\}", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
    private readonly List<WeakReference<ILanguageListener>> listeners = [];
    private readonly object listenerLock = new();
    private string language = "ru";
    public event PropertyChangedEventHandler? PropertyChanged;

    public static string NormalizeLanguage(string? value) =>
        value == "en" ? "en" : "ru";

    internal void InitializeLanguage(string value)
    {
        language = NormalizeLanguage(value);
    }

    public void SetLanguage(string? value)
    {
        var normalized = NormalizeLanguage(value);
        if (language == normalized) return;
        language = normalized;
        // Live listeners are copied under the lock and called outside it, so callbacks that call
        // Listen, for example by creating view models, do not disturb the iteration.
        ILanguageListener[] active;
        lock (listenerLock)
        {
            listeners.RemoveAll(reference => !reference.TryGetTarget(out _));
            active = listeners.Select(reference => reference.TryGetTarget(out var listener) ? listener : null)
                .OfType<ILanguageListener>()
                .ToArray();
        }
        foreach (var listener in active) listener.LanguageChanged();
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
    }

    internal void Listen(ILanguageListener listener)
    {
        lock (listenerLock)
        {
            // Dead references are pruned only when the count is 0, 64, 128 and so on, which keeps
            // most registrations cheap while still clearing collected listeners.
            if (listeners.Count % 64 == 0) listeners.RemoveAll(reference => !reference.TryGetTarget(out _));
            listeners.Add(new WeakReference<ILanguageListener>(listener));
        }
    }

    /// <summary>
    /// The Russian source text is the key, prefixed as "context|source" when a context is given;
    /// Russian mode or a missing key returns source unchanged.
    /// </summary>
    public static string Get(string source, string? context = null) =>
        Language == "en" && English.Value.TryGetValue(context is null ? source : $"{context}|{source}", out var value) ? value : source;

    /// <summary>
    /// For $"Файлов: {n}" the format string "Файлов: {0}" is looked up, then the arguments are
    /// formatted with Culture.
    /// </summary>
    public static string Format(FormattableString source) => string.Format(
        Culture,
        Get(source.Format),
        source.GetArguments());

    public static string Relocalize(string? text)
    {
        if (string.IsNullOrEmpty(text)) return text!;
        if (English.Value.TryGetValue(text, out var english))
            return Language == "en" ? english : text;
        // Reverse lookup for English text; the Russian result drops any "context|" prefix from the
        // key.
        foreach (var pair in English.Value)
            if (pair.Value == text) return Language == "en" ? text : SourceWithoutContext(pair.Key);
        // Longest keys are tried first and the first match wins. With the key "Файлов: {0} из {1}"
        // and the value "Files: {0} of {1}", the text "Files: 3 of 5" captures arg0=3 and arg1=5,
        // and these are inserted raw into the current language's template.
        foreach (var template in Templates.Value)
        {
            var match = template.Pattern.Match(text);
            if (!match.Success) continue;
            var target = Language == "en" ? template.English : template.Russian;
            return Placeholder.Replace(target, placeholder => match.Groups["arg" + placeholder.Groups[1].Value].Value);
        }
        return text;
    }

    private static string SourceWithoutContext(string key) => key.Contains('|', StringComparison.Ordinal)
        ? key[(key.IndexOf('|', StringComparison.Ordinal) + 1)..]
        : key;

    private sealed record TranslationTemplate(Regex Pattern, string Russian, string English);

    private static readonly Lazy<TranslationTemplate[]> Templates = new(CreateTemplates);

    /// <summary>
    /// Each entry with placeholders yields one pattern from the Russian key and one from the
    /// English value, so text in either language is recognized.
    /// </summary>
    private static TranslationTemplate[] CreateTemplates() => English.Value
        .Where(pair => Placeholder.IsMatch(pair.Key))
        .OrderByDescending(pair => pair.Key.Length)
        .SelectMany(pair => new[]
        {
            new TranslationTemplate(BuildTemplatePattern(pair.Key), pair.Key, pair.Value),
            new TranslationTemplate(BuildTemplatePattern(pair.Value), pair.Key, pair.Value)
        })
        .ToArray();

    private static Regex BuildTemplatePattern(string text)
    {
        var pattern = new System.Text.StringBuilder(@"\A");
        var last = 0;
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (Match placeholder in Placeholder.Matches(text))
        {
            pattern.Append(Regex.Escape(text[last..placeholder.Index]));
            var name = "arg" + placeholder.Groups[1].Value;
            // The first occurrence of an index becomes a lazy named group; a repeated index
            // becomes a backreference that must match the same text.
            pattern.Append(names.Add(name) ? $@"(?<{name}>.*?)" : $@"\k<{name}>");
            last = placeholder.Index + placeholder.Length;
        }
        pattern.Append(Regex.Escape(text[last..])).Append(@"\z");
        return new Regex(pattern.ToString(), RegexOptions.CultureInvariant | RegexOptions.Singleline, TimeSpan.FromMilliseconds(100));
    }

    private static Dictionary<string, string> LoadEnglish()
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        var assembly = typeof(UiText).Assembly;
        foreach (var resource in assembly.GetManifestResourceNames()
            .Where(name => name.Contains(".Localization.UiStrings.", StringComparison.Ordinal) && name.EndsWith(".json", StringComparison.Ordinal))
            .Order(StringComparer.Ordinal))
        {
            using var stream = assembly.GetManifestResourceStream(resource)!;
            foreach (var pair in JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!)
                result.TryAdd(pair.Key, pair.Value);
        }
        return result;
    }

    internal static IReadOnlyDictionary<string, string> EnglishTranslations => English.Value;
}
