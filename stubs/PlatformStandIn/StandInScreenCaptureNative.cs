// Stand-in for ScreenCaptureKit behind RallaLioMac's IBScreenCapture: grabs the X display (Xvfb
// here) as PNG with ImageMagick's `import` (Debian package imagemagick), cropped to the region and
// scaled down to the limits the macOS capture service accepts.
using System.Buffers.Binary;
using System.Diagnostics;
using RallaLio.Platform.Abstractions;
using RallaLio.Platform.MacOS.ScreenCapture;

namespace RallaLio.Platform.StandIn;

internal sealed class StandInScreenCaptureNative : IMacOSScreenCaptureNative
{
    public async Task<ScreenCapture> CaptureAsync(ScreenRegion? region, CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
        {
            throw new IOException("No display is available for the selected screen region.");
        }
        var start = new ProcessStartInfo("import")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var argument in new[] { "-silent", "-window", "root" }) start.ArgumentList.Add(argument);
        if (region is not null)
        {
            start.ArgumentList.Add("-crop");
            start.ArgumentList.Add($"{region.Width}x{region.Height}{region.X:+0;-0}{region.Y:+0;-0}");
            start.ArgumentList.Add("+repage");
        }
        foreach (var argument in new[]
                 {
                     "-resize", $"{MacOSScreenCaptureService.MaximumImageDimension}x{MacOSScreenCaptureService.MaximumImageDimension}>",
                     "-resize", $"{MacOSScreenCaptureService.MaximumImagePixels}@>", "png:-",
                 })
        {
            start.ArgumentList.Add(argument);
        }

        using var process = Process.Start(start) ?? throw new IOException("ImageMagick import could not be started.");
        try
        {
            using var png = new MemoryStream();
            var error = process.StandardError.ReadToEndAsync(cancellationToken);
            await process.StandardOutput.BaseStream.CopyToAsync(png, cancellationToken).ConfigureAwait(false);
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
            var bytes = png.ToArray();
            if (process.ExitCode != 0 || bytes.Length < 24)
            {
                throw new IOException("Unable to capture the screen: " + (await error.ConfigureAwait(false)).Trim());
            }
            // The PNG header chunk holds the big-endian width and height at bytes 16 and 20.
            return new ScreenCapture(bytes,
                BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(16)),
                BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(20)));
        }
        catch (OperationCanceledException)
        {
            process.Kill();
            throw;
        }
    }
}
