/*
 * Defines a fixed 28×28 control that draws the sign-in provider icon chosen by the ProviderId
 * string. The id is normalised to a LoginProviderArtwork value, which decides between a cropped
 * bundled bitmap and vector drawing. Bitmaps load once on first use and are shared by all
 * instances. Render scales the chosen source region uniformly into the control and centres it.
 * When no bitmap applies, it draws a rounded square with either "VK" text or a generic arrow.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using RallaLio.Desktop.Views;

namespace RallaLio.Desktop.Avalonia;

/// <summary>Draws official OAuth provider artwork without distorting the source graphics.</summary>
public sealed class LoginProviderIcon : Control
{
    public static readonly StyledProperty<string?> ProviderIdProperty =
        AvaloniaProperty.Register<LoginProviderIcon, string?>(nameof(ProviderId));

    internal const string GoogleAssetUri = "avares://RallaLio.Desktop/Assets/Authentication/google-login.webp";
    internal const string YandexAssetUri = "avares://RallaLio.Desktop/Assets/Authentication/yandex-login.png";
    /// <summary>
    /// Lazy defers asset loading until the first icon needing that bitmap renders.
    /// </summary>
    private static readonly Lazy<Bitmap> GoogleImage = new(() => LoadImage(GoogleAssetUri));
    private static readonly Lazy<Bitmap> YandexImage = new(() => LoadImage(YandexAssetUri));
    private static readonly IBrush VkBackground = Brush.Parse("#0077FF");
    private static readonly IBrush FallbackBackground = Brush.Parse("#284974");

    static LoginProviderIcon()
    {
        // Registering the property as render-affecting makes a ProviderId change redraw the
        // control.
        AffectsRender<LoginProviderIcon>(ProviderIdProperty);
    }

    public string? ProviderId
    {
        get => GetValue(ProviderIdProperty);
        set => SetValue(ProviderIdProperty, value);
    }

    /// <summary>
    /// Trimmed and lower-cased invariantly, so " VK_ID " maps to Vk, and null maps to Unknown.
    /// </summary>
    internal LoginProviderArtwork Artwork => ProviderId?.Trim().ToLowerInvariant() switch
    {
        "google" => LoginProviderArtwork.Google,
        "yandex" => LoginProviderArtwork.Yandex,
        "vk" or "vk_id" or "vkid" => LoginProviderArtwork.Vk,
        _ => LoginProviderArtwork.Unknown
    };

    internal Bitmap? Image => Artwork switch
    {
        LoginProviderArtwork.Google => GoogleImage.Value,
        LoginProviderArtwork.Yandex => YandexImage.Value,
        _ => null
    };

    internal Rect SourceRectangle
    {
        get
        {
            var image = Image;
            // With no bitmap, Render takes the vector path and never reads this rectangle.
            if (image is null)
                return default;
            if (Artwork != LoginProviderArtwork.Yandex)
                return new Rect(image.Size);

            // The 1024×1024 PNG has transparent margins; crop to its 534×646 mark.
            return new Rect(
                image.Size.Width * 244 / 1024,
                image.Size.Height * 209 / 1024,
                image.Size.Width * 534 / 1024,
                image.Size.Height * 646 / 1024);
        }
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        // A zero-size layout would divide into empty bounds, so nothing is drawn.
        if (Bounds.Width <= 0 || Bounds.Height <= 0)
            return;

        var image = Image;
        if (image is not null)
        {
            var source = SourceRectangle;
            // The smaller ratio keeps the aspect ratio. For 28×28 bounds and a 534×646 source,
            // scale ≈ 0.0433, giving ≈23.1×28 drawn at x ≈ 2.4.
            var scale = Math.Min(Bounds.Width / source.Width, Bounds.Height / source.Height);
            var width = source.Width * scale;
            var height = source.Height * scale;
            context.DrawImage(
                image,
                source,
                new Rect((Bounds.Width - width) / 2, (Bounds.Height - height) / 2, width, height));
            return;
        }

        // The vector artwork fills the largest centred square, and At maps 0–1 fractions into it.
        var size = Math.Min(Bounds.Width, Bounds.Height);
        var origin = new Point((Bounds.Width - size) / 2, (Bounds.Height - size) / 2);
        Point At(double x, double y) => origin + new Vector(size * x, size * y);

        var area = new Rect(origin, new Size(size, size));
        context.DrawRectangle(
            Artwork == LoginProviderArtwork.Vk ? VkBackground : FallbackBackground,
            null, area, size / 4, size / 4);

        if (Artwork == LoginProviderArtwork.Vk)
        {
            var mark = new FormattedText(
                "VK",
                CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                new Typeface(FontFamily.Default, FontStyle.Normal, FontWeight.Bold, FontStretch.Normal),
                size * 0.56,
                Brushes.White);
            context.DrawText(mark, origin + new Vector((size - mark.Width) / 2, (size - mark.Height) / 2));
            return;
        }

        // The stroke scales with size (1.75 at 28) but never drops below one pixel.
        var pen = new Pen(Brushes.White, Math.Max(1, size / 16), null, PenLineCap.Flat, PenLineJoin.Miter);
        // A diagonal plus two legs meeting at (0.68, 0.32) forms an arrow pointing up and right.
        context.DrawLine(pen, At(0.32, 0.68), At(0.68, 0.32));
        context.DrawLine(pen, At(0.39, 0.32), At(0.68, 0.32));
        context.DrawLine(pen, At(0.68, 0.32), At(0.68, 0.61));
    }

    /// <summary>
    /// The requested size is always 28×28, whatever space is offered.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) => new(28, 28);

    private static Bitmap LoadImage(string uri)
    {
        // The stream is disposed after the Bitmap constructor has read it.
        using var stream = AssetLoader.Open(new Uri(uri));
        return new Bitmap(stream);
    }
}
