/*
 * Opens HTTP or HTTPS links in the default browser through the Windows shell, rejecting any other
 * scheme first.
 */
using System.Diagnostics;
using RallaLio.Platform.Abstractions;

namespace RallaLio.Platform.Windows.ExternalBrowser;

internal sealed class WindowsExternalBrowserService : IExternalBrowserService
{
    public void Open(Uri uri)
    {
        ArgumentNullException.ThrowIfNull(uri);
        if (uri.Scheme is not ("http" or "https"))
            throw new ArgumentException("Only HTTP and HTTPS links can be opened.", nameof(uri));

        // UseShellExecute lets the shell choose the registered handler for the URL.
        Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
    }
}
