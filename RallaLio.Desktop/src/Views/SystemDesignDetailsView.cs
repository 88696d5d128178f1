/*
 * Shows the cards of the selected system-design section as a read-only, vertically scrolling list
 * of expanders, built in code from a SystemDesignDetailsViewModel taken from DataContext. While
 * attached to the visual tree, the view listens to the model's PropertyChanged and to any
 * PropertyChanged from UiText.Current; on detach it drops both subscriptions, the model and every
 * cached view. Each section's ScrollViewer is cached with the card list it was built from, so
 * returning to a section reuses the same control, with its scroll and expander state, until the
 * model gives a different list instance or the cache is cleared.
 */
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Media;
using RallaLio.Desktop.Shared.Localization;
using RallaLio.Desktop.Shared.ViewModels;

namespace RallaLio.Desktop.Views;

public sealed class SystemDesignDetailsView : UserControl
{
    /// <summary>
    /// The stored card list is compared by reference, so a new list from the model forces a rebuild
    /// even for the same section.
    /// </summary>
    private readonly Dictionary<SystemDesignSection, (IReadOnlyList<DesignDetailCard> Cards, ScrollViewer View)> sections = new();
    private SystemDesignDetailsViewModel? model;

    public SystemDesignDetailsView()
    {
        ClipToBounds = true;
        // DataContext may change before or after attachment, so both paths call AttachModel, whose
        // reference check skips work when the model is already current.
        DataContextChanged += (_, _) => AttachModel();
    }

    protected override void OnAttachedToVisualTree(global::Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        UiText.Current.PropertyChanged += HandleLanguageChanged;
        AttachModel();
    }

    protected override void OnDetachedFromVisualTree(global::Avalonia.VisualTreeAttachmentEventArgs e)
    {
        UiText.Current.PropertyChanged -= HandleLanguageChanged;
        // Clearing the model as well as the cache lets a later attach rebuild from the current
        // DataContext instead of returning early.
        if (model is not null) model.PropertyChanged -= HandleModelChanged;
        model = null;
        sections.Clear();
        Content = null;
        base.OnDetachedFromVisualTree(e);
    }

    private void AttachModel()
    {
        // If DataContext is not a SystemDesignDetailsViewModel, this check fails on each call and
        // model stays null, so the content is cleared.
        if (ReferenceEquals(model, DataContext)) return;
        if (model is not null) model.PropertyChanged -= HandleModelChanged;
        model = DataContext as SystemDesignDetailsViewModel;
        // Cached views were built from the previous model and are discarded.
        sections.Clear();
        if (model is not null) model.PropertyChanged += HandleModelChanged;
        RefreshSection();
    }

    private void HandleModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A null or empty property name means every property may have changed, so it refreshes
        // too; any other property name is ignored.
        if (e.PropertyName is null or "" or nameof(SystemDesignDetailsViewModel.SelectedCards)
            or nameof(SystemDesignDetailsViewModel.SelectedSection))
            RefreshSection();
    }

    private void HandleLanguageChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Built views hold text resolved through UiText.Get at build time, so every cached section
        // is dropped and the current one rebuilt.
        sections.Clear();
        RefreshSection();
    }

    private void RefreshSection()
    {
        // An architecture selection or a missing model leaves this view empty.
        if (model is null || model.IsArchitectureSelected) { Content = null; return; }

        var cards = model.SelectedCards;
        // Example: showing section A builds and caches it; switching to B and back to A reuses A's
        // ScrollViewer while SelectedCards returns the same list instance, but a new instance with
        // equal contents rebuilds it.
        if (!sections.TryGetValue(model.SelectedSection, out var cached) || !ReferenceEquals(cards, cached.Cards))
        {
            cached = (cards, BuildSection(cards, model));
            sections[model.SelectedSection] = cached;
        }
        // Skips reassigning when the cached view is already shown.
        if (!ReferenceEquals(Content, cached.View)) Content = cached.View;
    }

    private static ScrollViewer BuildSection(IReadOnlyList<DesignDetailCard> cards, SystemDesignDetailsViewModel model)
    {
        var panel = new StackPanel { Spacing = 7, Margin = new(10, 3, 10, 10) };
        panel.Children.Add(Text(UiText.Get("Проектная документация · только просмотр"), secondary: true));
        // The two disclaimers appear only for the load section, above any cards.
        if (model.IsLoadSelected)
        {
            var warning = Text(SystemDesignDetailsViewModel.LoadDisclaimer);
            warning.Foreground = Brush.Parse("#F0C787");
            panel.Children.Add(warning);
            panel.Children.Add(Text(SystemDesignDetailsViewModel.InputSourceDisclaimer, secondary: true));
        }
        // An empty section shows the model's empty text instead of cards.
        if (cards.Count == 0) panel.Children.Add(Text(model.EmptySectionText, secondary: true));

        // Only the first card starts expanded.
        for (var index = 0; index < cards.Count; index++) panel.Children.Add(BuildCard(cards[index], index == 0));
        return new ScrollViewer
        {
            Name = "DetailsScrollViewer",
            HorizontalScrollBarVisibility = global::Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = global::Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            Content = panel
        };
    }

    private static Expander BuildCard(DesignDetailCard card, bool isExpanded)
    {
        var header = new StackPanel { Spacing = 2, Margin = new(0, 2) };
        header.Children.Add(Text(card.Header, bold: true));
        header.Children.Add(Text(card.Context, secondary: true));

        var body = new StackPanel { Spacing = 8, Margin = new(8) };
        if (!string.IsNullOrWhiteSpace(card.Description)) body.Children.Add(Text(card.Description));
        // Locked cards get a secondary note below the description.
        if (card.Locked) body.Children.Add(Text(UiText.Get("Защищено от изменений AI"), secondary: true));
        foreach (var group in card.Groups)
        {
            var panel = new StackPanel { Spacing = 5 };
            panel.Children.Add(Text(group.Header, bold: true));
            // A group with no rows shows a placeholder under its header.
            if (group.Rows.Count == 0) panel.Children.Add(Text(UiText.Get("Нет данных"), secondary: true));
            foreach (var row in group.Rows)
            {
                var rowPanel = new StackPanel { Spacing = 2 };
                rowPanel.Children.Add(Text(row.Name, bold: true));
                var value = Text(row.Value);
                // Assumption values use the same highlight brush as the load warning.
                if (row.IsAssumption) value.Foreground = Brush.Parse("#F0C787");
                rowPanel.Children.Add(value);
                if (!string.IsNullOrWhiteSpace(row.Description)) rowPanel.Children.Add(Text(row.Description, secondary: true));
                // Each row sits in a border with only a bottom edge, which acts as a separator
                // line.
                panel.Children.Add(new Border
                {
                    BorderThickness = new(0, 0, 0, 1),
                    BorderBrush = Brush.Parse("#263D5066"),
                    Padding = new(0, 2, 0, 5),
                    Child = rowPanel
                });
            }
            body.Children.Add(panel);
        }

        var expander = new Expander { Header = header, Content = body, IsExpanded = isExpanded, HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Stretch, HorizontalContentAlignment = global::Avalonia.Layout.HorizontalAlignment.Stretch };
        // The header is a panel, not text, so the card header is set as the expander's automation
        // name.
        global::Avalonia.Automation.AutomationProperties.SetName(expander, card.Header);
        return expander;
    }

    private static TextBlock Text(string text, bool bold = false, bool secondary = false)
    {
        // All text wraps at size 11; bold means SemiBold, and secondary text is styled through the
        // "secondary" class.
        var result = new TextBlock { Text = text, TextWrapping = global::Avalonia.Media.TextWrapping.Wrap, FontSize = 11, FontWeight = bold ? global::Avalonia.Media.FontWeight.SemiBold : global::Avalonia.Media.FontWeight.Normal };
        if (secondary) result.Classes.Add("secondary");
        return result;
    }
}
