/*
 * A XAML markup extension that pairs a bound choice label with UiText.Current.LanguageCode in a
 * one-way multi-binding. The label is converted again whenever the language changes, and it is
 * shown in English when the code is "en".
 */
using Avalonia;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using System.Collections.Generic;
using System.Globalization;
using System;

namespace RallaLio.Desktop.Shared.Localization;

public sealed class ChoiceExtension : MarkupExtension
{
    /// <summary>
    /// Kind selects the lookup table. Labels that are not listed, unknown kinds and any language
    /// other than "en" return the text unchanged, and a non-string value gives an empty string.
    /// </summary>
    private sealed class ChoiceConverter(string kind) : IMultiValueConverter
    {
        public object Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
        {
            // An unset first value means the source hasn't resolved yet, so the target keeps its
            // current value.
            if (values.Count < 2 || ReferenceEquals(values[0], AvaloniaProperty.UnsetValue)) return BindingOperations.DoNothing;
            if (values[0] is not string original) return string.Empty;
            if (values[1] is not string language || language != "en") return original;
            return kind switch
            {
                "AnswerLanguage" => original switch { "Русский" => "Russian", "English" => "English", _ => original },
                "SkillPack" => original switch { "Не выбран" => "Not selected", _ => original },
                _ => original
            };
        }
    }

    public BindingBase? Value { get; set; }
    public string Kind { get; set; } = string.Empty;

    public override object ProvideValue(IServiceProvider serviceProvider) =>
        Value is null
            ? string.Empty
            : new MultiBinding
            {
                Bindings =
                {
                    Value,
                    new Binding(nameof(UiText.LanguageCode)){Source = UiText.Current,Mode=BindingMode.OneWay}
                },
                Converter = new ChoiceConverter(Kind),
                Mode = BindingMode.OneWay
            };
}
