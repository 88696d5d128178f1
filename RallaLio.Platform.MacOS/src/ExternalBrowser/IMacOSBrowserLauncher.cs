/*
 * Single-method contract for opening a URI.
 */
namespace RallaLio.Platform.MacOS.ExternalBrowser;


internal interface IMacOSBrowserLauncher
{
    void Open(Uri uri);
}
