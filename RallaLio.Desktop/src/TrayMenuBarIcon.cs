using Avalonia.Controls;

namespace RallaLio.Desktop;

/// <summary>
/// The macOS menu-bar icon with the Show and Close items. Other systems keep the window in the
/// task bar, so the icon is available on macOS only.
/// </summary>
internal sealed class TrayMenuBarIcon : IMenuBarIcon
{
    private readonly NativeMenuItem showItem = new();
    private readonly NativeMenuItem closeItem = new();
    private TrayIcon? icon;

    public TrayMenuBarIcon()
    {
        showItem.Click += (_, _) => ShowRequested?.Invoke(this, EventArgs.Empty);
        closeItem.Click += (_, _) => CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    public bool IsAvailable => OperatingSystem.IsMacOS();

    public event EventHandler? ShowRequested;
    public event EventHandler? CloseRequested;

    public void SetLabels(string show, string close)
    {
        showItem.Header = show;
        closeItem.Header = close;
        if (icon is not null || !IsAvailable)
        {
            return;
        }

        icon = new TrayIcon
        {
            ToolTipText = "RallaLio AI",
            Menu = new NativeMenu { Items = { showItem, closeItem } },
            IsVisible = true
        };
        icon.Icon = Shared.Branding.ApplicationBranding.TryGetIcon();
    }

    public void Dispose()
    {
        icon?.Dispose();
        icon = null;
    }
}
