/*
 * Builds, in code, the data template for the attachment thumbnails in the interview window. Each
 * item gets a fixed-size card with its image, caption, a retry-upload button and a remove button.
 * Item-level values bind to the item's own DataContext. The commands bind through the enclosing
 * Window's DataContext, with the item itself as the parameter. Button tooltip and accessibility
 * text pass through TrExtension, and hover hints are attached via the window's pointer handlers. A
 * private enum listing chat shortcut actions sits alongside.
 */
using System.ComponentModel.Design;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using RallaLio.Desktop.Shared.Localization;
using ShapePath = Avalonia.Controls.Shapes.Path;

namespace RallaLio.Desktop.Views;

public partial class InterviewWindow : Window
{
    private enum ChatShortcutAction
    {
        CaptureRegion,
        CaptureScreen,
        ClearContext,
        ToggleChats,
        SendMessage,
        QuickSay,
        QuickScreenAnalysis,
        QuickSolveTask,
        MoveLeft,
        MoveRight,
        MoveUp,
        MoveDown
    }

    /// <summary>
    /// The template ignores the item argument. Each call builds a fresh control tree whose bindings
    /// resolve against the item later, once it becomes the DataContext.
    /// </summary>
    private IDataTemplate CreateAttachmentPreviewTemplate() =>
        new FuncDataTemplate<object>((_, nameScope) => BuildAttachmentPreview(nameScope));

    private Control BuildAttachmentPreview(INameScope nameScope)
    {
        var image = new Image { Stretch = Stretch.UniformToFill };
        image.Bind(Image.SourceProperty, new Binding("Image"));

        var captionText = new TextBlock
        {
            FontSize = 10,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        captionText.Bind(TextBlock.TextProperty, new Binding("DisplayName"));

        var caption = new Border
        {
            VerticalAlignment = VerticalAlignment.Bottom,
            Child = captionText
        };
        caption.Classes.Add("attachmentCaption");

        var retryIcon = new ShapePath
        {
            Stretch = Stretch.Uniform,
            Data = this.FindResource("RefreshIconGeometry") as Geometry,
            StrokeThickness = 1.7,
            Fill = Brushes.Transparent
        };
        // Binding Stroke to a resource observable lets the icon colour follow later changes to
        // that brush resource.
        retryIcon.Bind(ShapePath.StrokeProperty, retryIcon.GetResourceObservable("TextPrimaryBrush"));

        var retryButton = new Button
        {
            Name = "RetryScreenshotUploadButton",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Width = 28,
            Height = 26,
            MinHeight = 26,
            Padding = new Thickness(5),
            Margin = new Thickness(0),
            Content = retryIcon
        };
        // Registering in the template's name scope makes the button findable by name within each
        // generated card.
        nameScope.Register("RetryScreenshotUploadButton", retryButton);
        // The retry button only shows while the item reports CanRetryUpload.
        retryButton.Bind(Button.IsVisibleProperty, new Binding("CanRetryUpload"));
        retryButton.Classes.Add("captureIcon");
        SetTranslated(retryButton, Control.TagProperty, "Повторить загрузку изображения");
        SetTranslated(retryButton, AutomationProperties.NameProperty, "Повторить загрузку изображения");
        AttachHint(retryButton);
        // The command lives on the window's view model rather than the item. An empty Binding
        // passes the attachment item itself as the parameter.
        retryButton.Bind(Button.CommandProperty, FromWindow("DataContext.Chat.RetryAttachmentUploadCommand"));
        retryButton.Bind(Button.CommandParameterProperty, new Binding());

        var removeButton = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(4),
            Content = new PathIcon
            {
                Data = Geometry.Parse("M5,7 L7,5 L12,10 L17,5 L19,7 L14,12 L19,17 L17,19 L12,14 L7,19 L5,17 L10,12 Z")
            }
        };
        removeButton.Classes.Add("attachmentRemove");
        SetTranslated(removeButton, Control.TagProperty, "Удалить скриншот");
        AttachHint(removeButton);
        removeButton.Bind(Button.CommandProperty, FromWindow("DataContext.RemoveAttachmentCommand"));
        removeButton.Bind(Button.CommandParameterProperty, new Binding());

        // Grid children share one cell and stack in order. The image is at the back, the caption
        // sits along the bottom, and the remove button is drawn on top in the corner.
        var preview = new Border
        {
            Width = 126,
            Height = 78,
            Margin = new Thickness(0, 0, 0, 6),
            Child = new Grid { Children = { image, caption, retryButton, removeButton } }
        };
        preview.Classes.Add("attachmentPreview");
        return preview;
    }

    private void AttachHint(Control control)
    {
        // The handlers listen on both direct and bubbling routes, so the shared hint logic
        // receives the pointer events for this control.
        control.AddHandler(PointerEnteredEvent, HandleHintPointerEntered, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        control.AddHandler(PointerExitedEvent, HandleHintPointerExited, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    /// <summary>
    /// FindAncestor walks up from the templated item to the nearest Window, whose DataContext holds
    /// the commands.
    /// </summary>
    private static Binding FromWindow(string path) => new(path)
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
    };

    private static void SetTranslated(Control target, AvaloniaProperty property, string text)
    {
        // An empty ServiceContainer is given to ProvideValue. A binding result is attached so the
        // target follows its source, and any other result is set once as a fixed value.
        var value = new TrExtension { Text = text }.ProvideValue(new ServiceContainer());
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }
}
