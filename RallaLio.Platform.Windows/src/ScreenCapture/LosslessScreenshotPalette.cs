using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace RallaLio.Platform.Windows.ScreenCapture;

/// <summary>
/// Screens of text and flat UI often use few colours; such an image is stored as an exact 8-bit
/// indexed copy, which encodes to a smaller PNG without losing any pixel.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows6.1")]
internal static class LosslessScreenshotPalette
{
    private const int MaximumColors = 256;

    /// <summary>Returns an indexed copy, or null when the image has more than 256 colours.</summary>
    public static Bitmap? TryCreate(Bitmap source, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(source);
        var bounds = new Rectangle(Point.Empty, source.Size);
        var pixels = new int[source.Width * source.Height];
        var sourceData = source.LockBits(bounds, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            for (var row = 0; row < source.Height; row++)
                Marshal.Copy(sourceData.Scan0 + (row * sourceData.Stride), pixels, row * source.Width, source.Width);
        }
        finally
        {
            source.UnlockBits(sourceData);
        }

        var palette = new Dictionary<int, byte>();
        var indices = new byte[pixels.Length];
        for (var index = 0; index < pixels.Length; index++)
        {
            if ((index & 0xFFFF) == 0)
                cancellationToken.ThrowIfCancellationRequested();
            if (!palette.TryGetValue(pixels[index], out var entry))
            {
                // The 257th distinct colour means no exact palette exists.
                if (palette.Count == MaximumColors)
                    return null;
                entry = (byte)palette.Count;
                palette.Add(pixels[index], entry);
            }
            indices[index] = entry;
        }

        var indexed = new Bitmap(source.Width, source.Height, PixelFormat.Format8bppIndexed);
        try
        {
            // Palette returns a copy, so the entries are filled in and the copy assigned back.
            var colors = indexed.Palette;
            foreach (var (argb, entry) in palette)
                colors.Entries[entry] = Color.FromArgb(argb);
            indexed.Palette = colors;
            var targetData = indexed.LockBits(bounds, ImageLockMode.WriteOnly, PixelFormat.Format8bppIndexed);
            try
            {
                for (var row = 0; row < source.Height; row++)
                    Marshal.Copy(indices, row * source.Width, targetData.Scan0 + (row * targetData.Stride), source.Width);
            }
            finally
            {
                indexed.UnlockBits(targetData);
            }
            return indexed;
        }
        catch
        {
            indexed.Dispose();
            throw;
        }
    }
}
