/*
 * Builds the shell view's text elements in code, each a TextBlock bound to one ShellViewModel text
 * property through a compiled binding. Most builders hand a property name and getter to
 * ProvideBinding, which wraps them in a one-step compiled path and resolves it against the service
 * provider the builder receives. The answer-language item instead passes the bound item itself
 * through ChoiceExtension. The card and telemetry texts trim with an ellipsis, while the trace and
 * account texts keep default layout.
 */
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
        private partial class TemplateBuilders
        {
            /// <summary>
            /// BuildCurrentCardText and BuildCurrentCardTextCopy are identical: a single-line prompt
            /// card text, trimmed with an ellipsis instead of wrapping.
            /// </summary>
            public static object BuildCurrentCardText(IServiceProvider context)
            {
                var textBlock = new TextBlock();
                textBlock.Bind(TextBlock.TextProperty, ProvideBinding(context, nameof(ShellViewModel.CurrentCardText), model => model.CurrentCardText));
                // TextWrapping stays at its non-wrapping default, so without this a long card text
                // would run past the edge instead of ending in an ellipsis.
                textBlock.TextTrimming = TextTrimming.CharacterEllipsis;
                return textBlock;
            }
            public static object BuildCurrentCardTextCopy(IServiceProvider context)
            {
                var textBlock = new TextBlock();
                textBlock.Bind(TextBlock.TextProperty, ProvideBinding(context, nameof(ShellViewModel.CurrentCardText), model => model.CurrentCardText));
                textBlock.TextTrimming = TextTrimming.CharacterEllipsis;
                return textBlock;
            }
            public static object BuildTelemetryText(IServiceProvider context)
            {
                var textBlock = new TextBlock();
                // Same single-line trimming as the card text, so long telemetry lines are cut with
                // an ellipsis.
                textBlock.Bind(TextBlock.TextProperty, ProvideBinding(context, nameof(ShellViewModel.TelemetryText), model => model.TelemetryText));
                textBlock.TextTrimming = TextTrimming.CharacterEllipsis;
                return textBlock;
            }
            public static object BuildDevelopmentTraceText(IServiceProvider context)
            {
                var textBlock = new TextBlock();
                // No trimming is set here, so a long trace text is not cut with an ellipsis.
                textBlock.Bind(TextBlock.TextProperty, ProvideBinding(context, nameof(ShellViewModel.DevelopmentTraceText), model => model.DevelopmentTraceText));
                return textBlock;
            }
            public static object BuildAnswerLanguageItem(IServiceProvider context)
            {
                var textBlock = new TextBlock();
                // A compiled binding built with no path binds to the data context itself, so
                // ChoiceExtension receives the whole item as Value, with the kind
                // "AnswerLanguage".
                var choice = new ChoiceExtension
                {
                    Value = new CompiledBindingExtension().ProvideValue(context),
                    Kind = "AnswerLanguage"
                };
                var value = choice.ProvideValue(context);
                // ChoiceExtension can return either a binding or a plain value: a binding is
                // attached so the text follows later changes, anything else is set once as its
                // string form, and null gives null text.
                if (value is BindingBase binding)
                    textBlock.Bind(TextBlock.TextProperty, binding);
                else
                    textBlock.Text = value?.ToString();
                return textBlock;
            }
            public static object BuildAccountText(IServiceProvider context)
            {
                var textBlock = new TextBlock();
                // Left untrimmed like the trace text, so the account text keeps default layout.
                textBlock.Bind(TextBlock.TextProperty, ProvideBinding(context, nameof(ShellViewModel.AccountText), model => model.AccountText));
                return textBlock;
            }

            private static BindingBase ProvideBinding(IServiceProvider context, string name, Func<ShellViewModel, object?> getter)
            {
                // The single path step reads the property through the getter after casting the
                // source to ShellViewModel, so the source must be one; the null setter makes it
                // read-only, and the INPC accessor re-reads it when the model raises
                // PropertyChanged.
                var path = new CompiledBindingPathBuilder()
                    .Property(new ClrPropertyInfo(name, target => getter((ShellViewModel)target), null, typeof(string)), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build();
                // ProvideValue ties the path to the binding context carried by the service
                // provider and returns the binding that the caller attaches.
                return new CompiledBindingExtension(path).ProvideValue(context);
            }
        }
    }
}
