using System;
using global::Avalonia.Controls;
using global::Avalonia.Data;
using global::Avalonia.Data.Core;
using global::Avalonia.Markup.Xaml.MarkupExtensions;
using global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using global::Avalonia.Media;
using global::RallaLio.Desktop.Shared.Localization;
using global::RallaLio.Desktop.Shared.ViewModels;
namespace RallaLio.Desktop.Views
{
    public partial class ShellView : UserControl
    {
        private partial class XamlClosure_6
        {
            /// <summary>
            /// Build_4 and Build_5 are identical: a single-line prompt card text, trimmed with an
            /// ellipsis instead of wrapping.
            /// </summary>
            public static object Build_4(IServiceProvider e)
            {
                var parent = new TextBlock();
                parent.Bind(TextBlock.TextProperty, ProvideBinding(e, nameof(ShellViewModel.CurrentCardText), model => model.CurrentCardText));
                parent.TextTrimming = TextTrimming.CharacterEllipsis;
                return parent;
            }
            public static object Build_5(IServiceProvider e)
            {
                var parent = new TextBlock();
                parent.Bind(TextBlock.TextProperty, ProvideBinding(e, nameof(ShellViewModel.CurrentCardText), model => model.CurrentCardText));
                parent.TextTrimming = TextTrimming.CharacterEllipsis;
                return parent;
            }
            public static object Build_6(IServiceProvider e)
            {
                var parent = new TextBlock();
                parent.Bind(TextBlock.TextProperty, ProvideBinding(e, nameof(ShellViewModel.TelemetryText), model => model.TelemetryText));
                parent.TextTrimming = TextTrimming.CharacterEllipsis;
                return parent;
            }
            public static object Build_7(IServiceProvider e)
            {
                var parent = new TextBlock();
                // The trace line has no trimming, unlike the card and telemetry lines.
                parent.Bind(TextBlock.TextProperty, ProvideBinding(e, nameof(ShellViewModel.DevelopmentTraceText), model => model.DevelopmentTraceText));
                return parent;
            }
            public static object Build_8(IServiceProvider e)
            {
                var parent = new TextBlock();
                var choice = new ChoiceExtension
                {
                    Value = new CompiledBindingExtension().ProvideValue(e),
                    Kind = "AnswerLanguage"
                };
                // ChoiceExtension may return a binding or a plain value. A binding keeps the text
                // updated; anything else is set once, and null leaves the text null.
                var value = choice.ProvideValue(e);
                if (value is BindingBase binding)
                    parent.Bind(TextBlock.TextProperty, binding);
                else
                    parent.Text = value?.ToString();
                return parent;
            }
            public static object Build_9(IServiceProvider e)
            {
                var parent = new TextBlock();
                parent.Bind(TextBlock.TextProperty, ProvideBinding(e, nameof(ShellViewModel.AccountText), model => model.AccountText));
                return parent;
            }

            /// <summary>
            /// Builds a compiled binding to one ShellViewModel property through
            /// INotifyPropertyChanged. The getter casts the target, so the data context must be a
            /// ShellViewModel when the binding is read. No setter is passed, so the binding is
            /// one-way.
            /// </summary>
            private static BindingBase ProvideBinding(IServiceProvider e, string name, Func<ShellViewModel, object?> getter)
            {
                var path = new CompiledBindingPathBuilder()
                    .Property(new ClrPropertyInfo(name, target => getter((ShellViewModel)target), null, typeof(string)), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build();
                return new CompiledBindingExtension(path).ProvideValue(e);
            }
        }
    }
}
