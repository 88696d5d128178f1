using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Options;
using RallaLio.Application;
using RallaLio.Application.LocalFiles;
using RallaLio.Application.Updates;
using RallaLio.Infrastructure.Configuration;
using RallaLio.Infrastructure.LocalFiles;
using RallaLio.Platform.Abstractions;

namespace RallaLio.Infrastructure.Updates;

/// <summary>
/// Reads the release manifest from the first-party update channel and downloads installers.
/// A manifest URL off the canonical channel counts as not configured; a manifest whose installer
/// is not first-party HTTPS, too large or without a SHA-256 is refused; a download is kept only
/// when its size and hash match the manifest (and the platform trusts it, where it can tell).
/// </summary>
public sealed class AppUpdateService(
    HttpClient httpClient,
    IOptions<UpdateOptions> options,
    ILocalFileStorage localFiles,
    IAppInstallerTrustVerifier? trustVerifier = null) : IAppUpdateService
{
    /// <summary>
    /// 64 KiB, enforced both on the announced length and on the bytes actually read.
    /// </summary>
    private const int MaximumManifestBytes = 64 * 1024;
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public async Task<AppUpdateCheckResult> CheckForUpdateAsync(string currentVersion,
        CancellationToken cancellationToken)
    {
        UpdateOptions settings;
        try
        {
            // Options that fail validation count as not configured instead of throwing.
            settings = options.Value;
        }
        catch (OptionsValidationException)
        {
            return new(AppUpdateCheckStatus.NotConfigured);
        }

        if (settings.ManifestUrl is null || !settings.HasCanonicalManifestUrl())
            return new(AppUpdateCheckStatus.NotConfigured);
        if (!TryParseVersion(currentVersion, out var current)) return new(AppUpdateCheckStatus.Failed);

        AppUpdateInfo? update;
        try
        {
            using var response = await httpClient.GetAsync(settings.ManifestUrl,
                HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
            // A response without Content-Length is still bounded by the read loop below.
            if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength > MaximumManifestBytes)
                return new(AppUpdateCheckStatus.Failed);
            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            using var limited = new MemoryStream();
            var buffer = new byte[8192];
            int read;
            while ((read = await stream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
            {
                // For example, 60 KiB already read plus an 8 KiB chunk makes 68 KiB, past the
                // limit, so the check fails before the chunk is stored.
                if (limited.Length + read > MaximumManifestBytes) return new(AppUpdateCheckStatus.Failed);
                limited.Write(buffer, 0, read);
            }

            update = JsonSerializer.Deserialize<AppUpdateInfo>(limited.ToArray(), JsonOptions);
        }
        catch (JsonException)
        {
            return new(AppUpdateCheckStatus.Failed);
        }

        // IsAcceptable is checked again at download time, since the caller may pass any update.
        if (update is null || !TryParseVersion(update.Version, out var latest) || !IsAcceptable(update, settings))
            return new(AppUpdateCheckStatus.Failed);
        // Equal versions count as up to date; only a strictly newer manifest version is offered.
        return latest > current
            ? new(AppUpdateCheckStatus.UpdateAvailable, update)
            : new(AppUpdateCheckStatus.UpToDate);
    }

    public async Task<string> DownloadInstallerAsync(AppUpdateInfo update, IProgress<int> progress,
        CancellationToken cancellationToken)
    {
        var settings = options.Value;
        if (!IsAcceptable(update, settings)) throw new InvalidDataException("The update is not from a trusted source.");
        // With no publisher key or no verifier, this check is skipped.
        if (update.PublisherKeySha256 is { } publisherKey && trustVerifier?.IsTrustedPublisherKey(publisherKey) == false)
            throw new InvalidDataException("The update publisher is not trusted.");

        var directory = settings.DownloadDirectory ?? Path.Combine(localFiles.ActiveDirectory, "updates");
        LocalFilePathSafety.CreateDirectory(directory);
        // Falls back to a generated name when the URL path ends in a slash, has invalid characters
        // or starts with a dot, for example "RallaLio-1.4.0-installer".
        var name = Path.GetFileName(update.InstallerUrl.AbsolutePath);
        if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.StartsWith('.'))
            name = "RallaLio-" + update.Version + "-installer";
        var path = Path.Combine(directory, name);
        // The body goes to a .download file first, so the final path only ever holds a file that
        // passed size and hash checks.
        var temporary = path + ".download";
        LocalFilePathSafety.ValidateFile(path);
        LocalFilePathSafety.ValidateFile(temporary);
        try
        {
            using (var response = await httpClient.GetAsync(update.InstallerUrl, HttpCompletionOption.ResponseHeadersRead,
                       cancellationToken).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                // A mismatched announced length is refused before any byte is read.
                if (response.Content.Headers.ContentLength is { } length && length != update.Size)
                    throw new InvalidDataException("The installer size does not match the manifest.");
                await using var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
                await using var target = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None,
                    81920, FileOptions.Asynchronous);
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                var buffer = new byte[81920];
                long received = 0;
                var reported = -1;
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    received += read;
                    // Stops as soon as the body grows past the announced size.
                    if (received > update.Size) throw new InvalidDataException("The installer is larger than announced.");
                    hash.AppendData(buffer, 0, read);
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    // Size is positive and received never exceeds it, so this stays within 0 to
                    // 100; for example, 25,000,000 of 100,000,000 bytes gives 25. Progress is
                    // reported only when the percentage changes.
                    var percent = (int)(received * 100 / update.Size);
                    if (percent != reported) progress.Report(reported = percent);
                }

                // A short body is refused too; the hash comparison ignores hex letter case.
                if (received != update.Size ||
                    !string.Equals(Convert.ToHexString(hash.GetHashAndReset()), update.Sha256,
                        StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("The installer does not match the manifest.");
            }

            File.Move(temporary, path, overwrite: true);
            // The verifier checks the final file; an untrusted installer is deleted before the
            // error is thrown.
            if (trustVerifier?.IsTrustedInstaller(path, update.Version) == false)
            {
                File.Delete(path);
                throw new InvalidDataException("The installer signature is not trusted.");
            }

            return path;
        }
        finally
        {
            // After a successful move the temporary file is already gone. A failed delete is
            // swallowed so it never hides the original exception.
            try { File.Delete(temporary); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
    }

    private static bool IsAcceptable(AppUpdateInfo update, UpdateOptions settings) =>
        update.InstallerUrl is { IsAbsoluteUri: true } url && ProductEndpoints.IsFirstPartyHttps(url) &&
        update.Size > 0 && update.Size <= settings.MaxInstallerSizeBytes &&
        update.Sha256 is { Length: 64 } sha256 && sha256.All(Uri.IsHexDigit);

    /// <summary>
    /// Reads "1.2.3", "v1.2" or "1.2.3-beta+abc" as a version; a pre-release or build suffix is
    /// ignored.
    /// </summary>
    private static bool TryParseVersion(string? value, out Version version)
    {
        version = new Version();
        if (string.IsNullOrWhiteSpace(value)) return false;
        // For example, "v1.2.3-beta+abc" becomes "1.2.3".
        var core = value.Trim().TrimStart('v', 'V').Split('-', '+')[0];
        // Version.TryParse needs at least two parts, so "5" is read as "5.0".
        if (!Version.TryParse(core.Contains('.') ? core : core + ".0", out var parsed)) return false;
        // Missing build and revision parts parse as -1; they are clamped to 0 so "1.2" and "1.2.0"
        // compare as equal.
        version = new Version(parsed.Major, parsed.Minor, Math.Max(parsed.Build, 0), Math.Max(parsed.Revision, 0));
        return true;
    }
}
