/*
 * Checks URIs before they reach the native launcher: only an absolute HTTPS URI with a non-blank
 * host and no user info is passed on, unchanged.
 */
using RallaLio.Platform.Abstractions;

namespace RallaLio.Platform.MacOS.ExternalBrowser;

internal sealed class MacOSExternalBrowserService : IExternalBrowserService
{
    private readonly IMacOSBrowserLauncher launcher;

    public MacOSExternalBrowserService()
        : this(new MacOSBrowserLauncher())
    {
    }

    internal MacOSExternalBrowserService(IMacOSBrowserLauncher launcher)
    {
        this.launcher = launcher;
    }

    public void Open(Uri uri)
    {
        ArgumentNullException.ThrowIfNull(uri);
        if (!uri.IsAbsoluteUri || uri.Scheme != Uri.UriSchemeHttps ||
            string.IsNullOrWhiteSpace(uri.Host) || !string.IsNullOrEmpty(uri.UserInfo))
        {
            throw new ArgumentException("Only absolute HTTPS links without credentials can be opened.", nameof(uri));
        }
        launcher.Open(uri);
    }
}
