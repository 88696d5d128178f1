/*
 * Opens a URI in the browser through a RallaLioMac native export and throws
 * InvalidOperationException unless that call returns exactly 1; it does no URI checks of its own.
 */
using System.Runtime.InteropServices;

namespace RallaLio.Platform.MacOS.ExternalBrowser;

internal sealed class MacOSBrowserLauncher : IMacOSBrowserLauncher
{
    public void Open(Uri uri)
    {
        MacOSPlatformGuard.EnsureSupported();
        if (IBAuthOpenBrowser(uri.AbsoluteUri) != 1)
        {
            throw new InvalidOperationException("The browser could not be started.");
        }
    }

    [DllImport("RallaLioMac", CallingConvention = CallingConvention.Cdecl)]
    private static extern int IBAuthOpenBrowser([MarshalAs(UnmanagedType.LPUTF8Str)] string uri);
}
