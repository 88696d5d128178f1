// Stand-in for the system browser opened by RallaLioMac's IBAuthOpenBrowser: requests the URL and
// follows its http(s) redirects one by one; a redirect to a rallalio: link starts the app's
// executable again with that link as its argument, as the OS would, so the running copy receives
// it through the single-instance coordinator. A page it cannot reach (the product's web site) or a
// page that does not redirect is written to the log and left there.
using System.Diagnostics;
using System.Reflection;
using Microsoft.Extensions.Logging;
using RallaLio.Platform.MacOS.ExternalBrowser;

namespace RallaLio.Platform.StandIn;

internal sealed partial class StandInBrowserLauncher(ILogger<StandInBrowserLauncher> logger) : IMacOSBrowserLauncher
{
    private const int MaximumRedirects = 10;

    public void Open(Uri uri) => _ = Task.Run(() => BrowseAsync(uri));

    private async Task BrowseAsync(Uri uri)
    {
        using var client = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false,
            // The backend stand-in serves its pages on this machine with a self-signed certificate.
            ServerCertificateCustomValidationCallback = (request, _, _, errors) => errors == System.Net.Security.SslPolicyErrors.None || request.RequestUri is { IsLoopback: true },
        }) { Timeout = TimeSpan.FromSeconds(15) };
        for (var redirects = 0; redirects <= MaximumRedirects; redirects++)
        {
            HttpResponseMessage response;
            try
            {
                response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
            {
                LogUnreachable(uri, exception.Message);
                return;
            }
            using (response)
            {
                var location = response.Headers.Location;
                if ((int)response.StatusCode is < 300 or > 399 || location is null)
                {
                    LogPageShown(uri, (int)response.StatusCode);
                    return;
                }
                uri = location.IsAbsoluteUri ? location : new Uri(uri, location);
            }
            if (uri.Scheme.Equals("rallalio", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    LaunchApplication(uri.OriginalString);
                }
                catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception)
                {
                    LogLaunchFailed(exception.Message);
                }
                return;
            }
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            {
                LogUnhandledScheme(uri.Scheme);
                return;
            }
        }
        LogTooManyRedirects(uri);
    }

    private void LaunchApplication(string link)
    {
        var executable = Environment.ProcessPath ?? throw new InvalidOperationException("The application's executable is unknown.");
        var start = new ProcessStartInfo(executable) { UseShellExecute = false };
        // A copy run through the dotnet host is started again the same way.
        if (Path.GetFileNameWithoutExtension(executable) == "dotnet" && Assembly.GetEntryAssembly()?.Location is { Length: > 0 } entry)
        {
            start.ArgumentList.Add(entry);
        }
        start.ArgumentList.Add(link);
        LogLaunching(executable);
        using var _ = Process.Start(start);
    }

    [LoggerMessage(Level = LogLevel.Warning, Message = "Stand-in browser could not reach {Uri}: {Reason}")]
    private partial void LogUnreachable(Uri uri, string reason);

    [LoggerMessage(Level = LogLevel.Information, Message = "Stand-in browser shows {Uri} (HTTP {Status})")]
    private partial void LogPageShown(Uri uri, int status);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Stand-in browser has no handler for the {Scheme} scheme")]
    private partial void LogUnhandledScheme(string scheme);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Stand-in browser stopped after too many redirects at {Uri}")]
    private partial void LogTooManyRedirects(Uri uri);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Stand-in browser could not start the application again: {Reason}")]
    private partial void LogLaunchFailed(string reason);

    [LoggerMessage(Level = LogLevel.Information, Message = "Stand-in browser hands the sign-in link to a new launch of {Executable}")]
    private partial void LogLaunching(string executable);
}
