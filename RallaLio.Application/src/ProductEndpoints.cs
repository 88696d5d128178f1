namespace RallaLio.Application;

/// <summary>
/// Pages of the product web site opened in the browser, and the first-party HTTPS rule for
/// anything the app downloads from it.
/// </summary>
public static class ProductEndpoints
{
    public static Uri Website { get; } = new("https://rallalio.ai/");

    public static Uri Authentication { get; } = new(Website, "login");

    public static Uri PasswordRecovery { get; } = new(Website, "password/reset");

    public static Uri Help { get; } = new(Website, "help");

    public static Uri Account { get; } = new(Website, "account");

    public static Uri ResumeAnalysis { get; } = new(Website, "resume-analysis");

    public static Uri EnglishResumeAnalysis { get; } = new(Website, "en/resume-analysis");

    /// <summary>
    /// True only for https on the site's own host (or a subdomain of it) on the default port, with
    /// no user info.
    /// </summary>
    public static bool IsFirstPartyHttps(Uri uri) =>
        uri.IsAbsoluteUri &&
        uri.Scheme == Uri.UriSchemeHttps &&
        uri.IsDefaultPort &&
        string.IsNullOrEmpty(uri.UserInfo) &&
        (string.Equals(uri.IdnHost, Website.IdnHost, StringComparison.OrdinalIgnoreCase) ||
         uri.IdnHost.EndsWith("." + Website.IdnHost, StringComparison.OrdinalIgnoreCase));
}
