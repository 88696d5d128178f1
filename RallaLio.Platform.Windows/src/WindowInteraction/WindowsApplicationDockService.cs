using RallaLio.Platform.Abstractions;

namespace RallaLio.Platform.Windows.WindowInteraction;

/// <summary>Windows has no dock; taskbar presence follows each window's ShowInTaskbar.</summary>
internal sealed class WindowsApplicationDockService : IApplicationDockService
{
    public bool TrySetVisible(bool visible) => false;
}
