/*
 * Supplies the application icon and logo from embedded assets. Each one loads on first access
 * through a Lazy and is then shared. TryGetIcon turns a failed icon load into null.
 */
using System;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace RallaLio.Desktop.Shared.Branding;

public static class ApplicationBranding
{
    public const string IconUri = "avares://RallaLio.Desktop/Assets/Branding/app.ico";
    public const string PngUri = "avares://RallaLio.Desktop/Assets/Branding/app.png";
    public static WindowIcon Icon => SharedIcon.Value;
    public static Bitmap Logo => SharedLogo.Value;

    /// <summary>The icon, or null when its asset cannot be loaded and the system default stays.</summary>
    public static WindowIcon? TryGetIcon()
    {
        // Reading Icon is what runs the Lazy factory. That factory is where opening or decoding
        // the asset can throw.
        try
        {
            return Icon;
        }
        catch (Exception exception) when (exception is IOException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Lazy's default mode caches an exception thrown by the factory, so later reads rethrow it
    /// instead of retrying the load.
    /// </summary>
    private static readonly Lazy<WindowIcon> SharedIcon = new(() =>
    {
        using var stream = AssetLoader.Open(new Uri(IconUri));
        return new WindowIcon(stream);
    });
    private static readonly Lazy<Bitmap> SharedLogo = new(() =>
    {
        using var stream = AssetLoader.Open(new Uri(PngUri));
        return new Bitmap(stream);
    });
}
