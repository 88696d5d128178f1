/*
 * A XAML markup extension that yields localized text which refreshes when the language changes. It
 * binds to UiText.Current.LanguageCode only as a trigger and looks the fixed Text up again on each
 * change. When a Value binding is given, the translated text becomes a format string that a
 * multi-binding fills with that value.
 */
using Avalonia;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using System.Collections.Generic;
using System.Globalization;
using System;

namespace RallaLio.Desktop.Shared.Localization;

public sealed class TrExtension : MarkupExtension
{
    private sealed class LocalizedTextConverter(string source) : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            UiText.Get(source);

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            BindingOperations.DoNothing;
    }

    private sealed class LocalizedFormatConverter : IMultiValueConverter
    {
        internal static readonly LocalizedFormatConverter Instance = new();

        /// <summary>
        /// Formats with UiText.Culture rather than the binding's culture; for example, a translated
        /// format "{0} min" with value 5 yields "5 min". An unset value or a non-string format
        /// leaves the target untouched.
        /// </summary>
        public object Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture) =>
            values.Count == 2 && values[0] is string format && !ReferenceEquals(values[1], AvaloniaProperty.UnsetValue)
                ? string.Format(UiText.Culture, format, values[1])
                : BindingOperations.DoNothing;
    }

    public string Text { get; set; } = string.Empty;
    public BindingBase? Value { get; set; }

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        var text = new Binding(nameof(UiText.LanguageCode))
        {
            Source = UiText.Current,
            Mode = BindingMode.OneWay,
            Converter = new LocalizedTextConverter(Text)
        };
        return Value is null
            ? text
            : new MultiBinding
            {
                Bindings = { text, Value },
                Converter = LocalizedFormatConverter.Instance,
                Mode = BindingMode.OneWay
            };
    }
}
