/*
 * Builds the visual tree for one session-list row in code rather than markup: a card holding an
 * icon, title and vacancy text, a right-aligned date, and open and delete buttons. BuildSessionRow
 * assembles the tree and relies on three helpers that resolve through the template's service
 * provider: CreateIcon for stroked geometry icons, CreateParentCommandBinding to reach commands on
 * the enclosing UserControl's DataContext, and SetTranslated for localized text. Both buttons pass
 * the row's session item as their command parameter.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using RallaLio.Desktop.Shared.Localization;
using System;
using ShapePath = Avalonia.Controls.Shapes.Path;
using Shape = Avalonia.Controls.Shapes.Shape;

namespace RallaLio.Desktop.Views;

public partial class ShellView : UserControl
{
    private partial class TemplateBuilders
    {
        /// <summary>
        /// Builds one row of the session list. The row's DataContext is the session item, which
        /// supplies Title, Vacancy and DateText.
        /// </summary>
        public static object BuildSessionRow(IServiceProvider context)
        {
            var card = new Border
            {
                Margin = new Thickness(0.0, 0.0, 0.0, 10.0)
            };
            card.Classes.Add("sessionCard");

            // The star column takes the icon and texts, the fixed 96 column holds the date, and
            // the Auto column sizes to the action buttons, with 16 between each.
            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,96,Auto"),
                ColumnSpacing = 16.0,
                Margin = new Thickness(16.0, 12.0, 16.0, 12.0)
            };
            card.Child = row;

            var header = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                ColumnSpacing = 14.0
            };
            row.Children.Add(header);

            var iconHost = new Border
            {
                VerticalAlignment = VerticalAlignment.Center,
                Child = CreateIcon(context, "SessionCodeIconGeometry", 24.0, "AccentBrush")
            };
            iconHost.Classes.Add("sessionRowIcon");
            header.Children.Add(iconHost);

            var texts = new StackPanel
            {
                Spacing = 5.0,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Column 1 of the header is its star column, so the texts get whatever width the icon
            // leaves, which is what lets their character-ellipsis trimming cut in.
            Grid.SetColumn(texts, 1);
            header.Children.Add(texts);

            var title = new TextBlock
            {
                FontSize = 15.0,
                FontWeight = FontWeight.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            texts.Children.Add(title);

            var subtitle = new TextBlock
            {
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            subtitle.Bind(TextBlock.TextProperty, new Binding("Vacancy"));
            subtitle.Classes.Add("secondary");
            texts.Children.Add(subtitle);

            var date = new TextBlock
            {
                Width = 96.0,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right,
                TextAlignment = TextAlignment.Right
            };
            // Column 1 of the outer row is the fixed 96 column, so the date's Width of 96 matches
            // it exactly.
            Grid.SetColumn(date, 1);
            date.Bind(TextBlock.TextProperty, new Binding("DateText"));
            date.Classes.Add("tertiary");
            row.Children.Add(date);

            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8.0,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(actions, 2);
            row.Children.Add(actions);

            var openButton = new Button();
            openButton.Classes.Add("sessionOpen");
            // The row's DataContext is the session item, which does not carry the command, so the
            // binding climbs to the ancestor view's DataContext to find it.
            openButton.Bind(Button.CommandProperty, CreateParentCommandBinding("OpenSessionCommand"));
            // A Binding with no path resolves to the DataContext itself, so the command receives
            // the session item of this row.
            openButton.Bind(Button.CommandParameterProperty, new Binding());
            SetTranslated(openButton, AutomationProperties.NameProperty, "Открыть сессию", context);
            actions.Children.Add(openButton);

            var openContent = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8.0,
                VerticalAlignment = VerticalAlignment.Center
            };
            openButton.Content = openContent;
            openContent.Children.Add(CreateIcon(context, "ExternalLinkIconGeometry", 17.0, "TextMutedBrush"));

            var openText = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            SetTranslated(openText, TextBlock.TextProperty, "Открыть", context);
            openContent.Children.Add(openText);

            var deleteButton = new Button();
            deleteButton.Classes.Add("sessionDelete");
            deleteButton.Bind(Button.CommandProperty, CreateParentCommandBinding("DeleteSessionCommand"));
            deleteButton.Bind(Button.CommandParameterProperty, new Binding());
            // This button shows only an icon, so the tooltip and automation name are its only text
            // for users and assistive tools.
            SetTranslated(deleteButton, ToolTip.TipProperty, "Удалить сессию", context);
            SetTranslated(deleteButton, AutomationProperties.NameProperty, "Удалить сессию", context);
            deleteButton.Content = CreateIcon(context, "TrashIconGeometry", 17.0, "TextTertiaryBrush");
            actions.Children.Add(deleteButton);

            return card;
        }

        private static ShapePath CreateIcon(IServiceProvider context, string geometryKey, double size, string strokeKey)
        {
            var icon = new ShapePath
            {
                Width = size,
                Height = size,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Stretch = Stretch.Uniform
            };
            // The resource is resolved once, when the row is built; the as cast leaves Data null
            // if the resolved value is not a Geometry.
            icon.Data = new StaticResourceExtension(geometryKey).ProvideValue(context) as Geometry;
            // A transparent fill means only the stroke is drawn, so the geometries render as
            // outlines.
            icon.Fill = new ImmutableSolidColorBrush(Colors.Transparent);
            // A dynamic resource yields a binding rather than a fixed brush, so the stroke colour
            // follows resource or theme changes after the row is built.
            BindingBase stroke = new DynamicResourceExtension(strokeKey).ProvideValue(context);
            icon.Bind(Shape.StrokeProperty, stroke);
            icon.StrokeThickness = 1.7;
            icon.StrokeLineCap = PenLineCap.Round;
            icon.StrokeJoin = PenLineJoin.Round;
            return icon;
        }

        private static Binding CreateParentCommandBinding(string commandName)
        {
            // The source is the ancestor control itself, so the path must step into its
            // DataContext before naming the command. FindAncestor with UserControl picks the
            // nearest UserControl above the row, so wrapping the list in another UserControl would
            // change which DataContext supplies the commands.
            return new Binding("DataContext." + commandName)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl)
                }
            };
        }

        private static void SetTranslated(AvaloniaObject target, AvaloniaProperty property, string text, IServiceProvider context)
        {
            // The translation extension may hand back either a binding, which keeps the text live
            // as the language changes, or a plain value, so both cases are handled below.
            object value = new TrExtension { Text = text }.ProvideValue(context);
            if (value is BindingBase binding)
            {
                target.Bind(property, binding);
            }
            else
            {
                // Values that are not bindings are set once and do not update afterwards.
                target.SetValue(property, value);
            }
        }
    }
}
