using System.Text.Json.Serialization;

namespace RallaLio.Application.Updates;

public enum AppUpdateCheckStatus
{
    UpToDate,
    UpdateAvailable,
    NotConfigured,
    Failed
}

/// <summary>
/// One release from the update manifest: its installer, size and SHA-256, and whether it is
/// mandatory.
/// </summary>
public sealed record AppUpdateInfo(
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("mandatory")] bool Mandatory,
    [property: JsonPropertyName("installer_url")] Uri InstallerUrl,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("size")] long Size,
    [property: JsonPropertyName("publisher_key_sha256")] string? PublisherKeySha256 = null);

public sealed record AppUpdateCheckResult(AppUpdateCheckStatus Status, AppUpdateInfo? Update = null);

public interface IAppUpdateService
{
    Task<AppUpdateCheckResult> CheckForUpdateAsync(string currentVersion, CancellationToken cancellationToken);

    /// <summary>
    /// Downloads and verifies the installer and returns its path; progress is 0 to 100.
    /// </summary>
    Task<string> DownloadInstallerAsync(AppUpdateInfo update, IProgress<int> progress,
        CancellationToken cancellationToken);
}
