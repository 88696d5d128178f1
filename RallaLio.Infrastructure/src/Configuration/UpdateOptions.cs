using System.ComponentModel.DataAnnotations;
using RallaLio.Application;

namespace RallaLio.Infrastructure.Configuration;

/// <summary>
/// Configures the version and integrity manifest used for update checks.
/// </summary>
public sealed class UpdateOptions
{
    public const string SectionName = "Updates";

    /// <summary>
    /// 512 MiB, that is 536,870,912 bytes.
    /// </summary>
    public const long DefaultMaxInstallerSizeBytes = 512L * 1024 * 1024;

    [Required]
    public required Uri ManifestUrl { get; set; }

    public string Platform { get; set; } = "windows";

    public string Architecture { get; set; } = "x64";

    [Range(1, 300)]
    public int RequestTimeoutSeconds { get; init; } = 10;

    public long MaxInstallerSizeBytes { get; init; } = DefaultMaxInstallerSizeBytes;

    public string? DownloadDirectory { get; init; }

    /// <summary>
    /// Checks that the manifest URL is the first-party HTTPS channel
    /// <c>{website}/updates/{platform}/{architecture}/latest.json</c> for a
    /// supported platform and architecture.
    /// </summary>
    internal bool HasCanonicalManifestUrl()
    {
        // Only windows/x64 and macos/arm64 or macos/x64 produce a path; any other pair makes the
        // check fail.
        var relativePath = Platform switch
        {
            "windows" when
                Architecture == "x64" => "updates/windows/x64/latest.json",
            "macos" when
                Architecture is "arm64" or "x64" =>
                "updates/macos/" + Architecture + "/latest.json",
            _ => null
        };

        // Exact Uri equality also rejects added query strings or differing paths even when the
        // host is first-party.
        return relativePath is not null
            && ProductEndpoints.IsFirstPartyHttps(ManifestUrl)
            && ManifestUrl == new Uri(ProductEndpoints.Website, relativePath);
    }
}
