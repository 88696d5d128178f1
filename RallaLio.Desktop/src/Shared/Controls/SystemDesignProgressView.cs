using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using RallaLio.Desktop.Shared.ViewModels;

namespace RallaLio.Desktop.Shared.Controls;

/// <summary>Stage, preview and elapsed time of a design generation; DataContext is its progress view model.</summary>
public sealed class SystemDesignProgressView : UserControl
{
    public SystemDesignProgressView()
    {
        // The bindings resolve against the DataContext; nameof keeps the paths in step with the
        // view model's property names.
        var stage = new TextBlock { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeight.SemiBold };
        stage.Bind(TextBlock.TextProperty, new Binding(nameof(SystemDesignGenerationProgressViewModel.StageText)));
        var preview = new TextBlock { TextWrapping = TextWrapping.Wrap };
        preview.Classes.Add("secondary");
        preview.Bind(TextBlock.TextProperty, new Binding(nameof(SystemDesignGenerationProgressViewModel.PreviewText)));
        var elapsed = new TextBlock();
        elapsed.Classes.Add("secondary");
        elapsed.Bind(TextBlock.TextProperty, new Binding(nameof(SystemDesignGenerationProgressViewModel.ElapsedText)));
        Content = new StackPanel { Spacing = 4, Orientation = Orientation.Vertical, Children = { stage, preview, elapsed } };
    }
}
