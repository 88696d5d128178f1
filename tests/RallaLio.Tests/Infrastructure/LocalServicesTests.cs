/*
 * Tests of two local services on a temporary directory. LocalFileStorage counts and clears the
 * app's media and log files, and AppUpdateService reads a manifest, compares versions and
 * downloads an installer checked against its SHA-256 hash. UpdateService builds the update service
 * over a ReplyHandler, so each test decides what the manifest and download requests return, and
 * Json wraps a body as an OK JSON reply. SyncProgress records each report at once on the reporting
 * thread, unlike Progress<T>, so the last report can be checked right after the download returns.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Options;
using RallaLio.Application.LocalFiles;
using RallaLio.Application.Updates;
using RallaLio.Infrastructure.Configuration;
using RallaLio.Infrastructure.LocalFiles;
using RallaLio.Infrastructure.Updates;

namespace RallaLio.Tests.Infrastructure;

public sealed class LocalServicesTests
{
    /// <summary>
    /// This is the manifest address that the UpdateService helper configures.
    /// </summary>
    private const string Manifest = "https://rallalio.ai/updates/windows/x64/latest.json";

    [Fact]
    public async Task Local_files_report_usage_and_cleanup_waits_for_update_files()
    {
        using var root = new TemporaryDirectory();
        var storage = new LocalFileStorage(root.Path);
        // Media files of 3 and 10 bytes make up the 13 bytes that the usage reports.
        await storage.SaveMediaAsync(ArchivedMediaKind.Screenshot, new byte[] { 1, 2, 3 }, CancellationToken.None);
        await storage.SaveMediaAsync(ArchivedMediaKind.VoiceInput, new byte[10], CancellationToken.None);
        Directory.CreateDirectory(Path.Combine(storage.ActiveDirectory, "logs"));
        await File.WriteAllTextAsync(Path.Combine(storage.ActiveDirectory, "logs", "rallalio-20260101.log"), "x");
        var outside = Path.Combine(root.Path, "outside.txt");
        await File.WriteAllTextAsync(outside, "keep");
        // A symbolic link in the media folder points at a file outside the storage root, and that
        // file must still exist after cleanup.
        File.CreateSymbolicLink(Path.Combine(storage.ActiveDirectory, "media", "link.txt"), outside);

        var usage = await storage.GetUsageAsync(CancellationToken.None);
        Assert.Equal(new LocalFilesUsage(2, 13, 1, 1, 1), usage);

        // While the protection handle is held, ClearAsync reports UpdateInProgress; disposing the
        // handle at the end of the using lets the next clear run.
        using (await storage.ProtectUpdateFilesAsync(CancellationToken.None))
            Assert.True((await storage.ClearAsync(CancellationToken.None)).UpdateInProgress);

        var cleared = await storage.ClearAsync(CancellationToken.None);
        // Three files and 14 bytes: the two media files plus the one-byte log, for 13 + 1.
        Assert.Equal(new LocalFilesCleanupResult(3, 14, 1), cleared);
        Assert.True(File.Exists(outside));
        // A name with the same pattern but other digits is refused, so the check is more than a
        // prefix and suffix match.
        Assert.True(LocalFilePathSafety.IsOwnedLogFileName("rallalio-20260101.log"));
        Assert.False(LocalFilePathSafety.IsOwnedLogFileName("rallalio-20261399.log"));
    }

    [Fact]
    public async Task Update_service_offers_a_newer_release_and_keeps_only_a_verified_installer()
    {
        using var root = new TemporaryDirectory();
        var installer = Encoding.UTF8.GetBytes("installer bytes");
        // The reply lambda captures served, so reassigning it later changes what the download
        // returns while the manifest keeps the original hash.
        var served = installer;
        // Requests whose path ends in latest.json get the manifest, with the hash and size of the
        // real installer bytes; every other request gets the download bytes.
        var service = UpdateService(root.Path, request => request.RequestUri!.AbsolutePath.EndsWith("latest.json")
            ? Json($$"""{"version":"1.4.0","mandatory":true,"installer_url":"https://rallalio.ai/downloads/RallaLio-1.4.0.exe","sha256":"{{Convert.ToHexString(SHA256.HashData(installer))}}","size":{{installer.Length}}}""")
            : new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(served) });

        // The same version is up to date, while 1.3.9 with build metadata +abc counts as older
        // than 1.4.0, so an update is offered.
        Assert.Equal(AppUpdateCheckStatus.UpToDate, (await service.CheckForUpdateAsync("1.4.0", CancellationToken.None)).Status);
        var check = await service.CheckForUpdateAsync("1.3.9+abc", CancellationToken.None);
        Assert.Equal(AppUpdateCheckStatus.UpdateAvailable, check.Status);
        Assert.True(check.Update!.Mandatory);

        var reports = new List<int>();
        var path = await service.DownloadInstallerAsync(check.Update, new SyncProgress(reports), CancellationToken.None);
        Assert.Equal(installer, await File.ReadAllBytesAsync(path));
        // The last progress report must be 100.
        Assert.Equal(100, reports[^1]);

        File.Delete(path);
        // The new bytes have the same length and differ in one byte, so only the hash can catch
        // them; the download must throw InvalidDataException and leave no file behind.
        served = Encoding.UTF8.GetBytes("installer bytez");
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            service.DownloadInstallerAsync(check.Update, new SyncProgress([]), CancellationToken.None));
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(path)!));
    }

    [Fact]
    public async Task Update_service_refuses_off_channel_manifests_and_foreign_installers()
    {
        using var root = new TemporaryDirectory();
        var handler = new ReplyHandler(_ => Json(
            """{"version":"9.0.0","mandatory":false,"installer_url":"https://downloads.example.org/setup.exe","sha256":"00","size":1}"""));
        // The manifest host only begins like the expected one, and the service answers
        // NotConfigured without sending any request.
        var offChannel = new AppUpdateService(new HttpClient(handler),
            Options.Create(new UpdateOptions { ManifestUrl = new Uri("https://rallalio.ai.example.org/latest.json") }),
            new LocalFileStorage(root.Path));
        Assert.Equal(AppUpdateCheckStatus.NotConfigured,
            (await offChannel.CheckForUpdateAsync("1.0.0", CancellationToken.None)).Status);
        Assert.Empty(handler.Requests);

        // With the expected manifest address, a manifest whose installer lives on another host
        // makes the check fail.
        var foreign = UpdateService(root.Path, _ => Json(
            """{"version":"9.0.0","mandatory":false,"installer_url":"https://downloads.example.org/setup.exe","sha256":"00","size":1}"""));
        Assert.Equal(AppUpdateCheckStatus.Failed, (await foreign.CheckForUpdateAsync("1.0.0", CancellationToken.None)).Status);
    }

    private static AppUpdateService UpdateService(string root, Func<HttpRequestMessage, HttpResponseMessage> reply) =>
        new(new HttpClient(new ReplyHandler(reply)),
            Options.Create(new UpdateOptions { ManifestUrl = new Uri(Manifest) }), new LocalFileStorage(root));

    private static HttpResponseMessage Json(string body) =>
        new(HttpStatusCode.OK) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    private sealed class SyncProgress(List<int> reports) : IProgress<int>
    {
        public void Report(int value) => reports.Add(value);
    }
}
