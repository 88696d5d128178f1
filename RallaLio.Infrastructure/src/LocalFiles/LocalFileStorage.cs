using System.Text.Json;
using RallaLio.Application.LocalFiles;

namespace RallaLio.Infrastructure.LocalFiles;

/// <summary>
/// The app's files on this computer. ActiveDirectory is fixed for the run: the folder chosen in
/// the settings (recorded beside the default folder) when it is usable, else the default folder.
/// Media are archived under media/, logs and update downloads are service files. Cleanup skips
/// links and files in use, and is refused while update files are protected.
/// </summary>
public sealed class LocalFileStorage : ILocalFileStorage
{
    private const string LocationFileName = "files-location.json";
    /// <summary>
    /// Logs and update downloads are measured apart from media, but cleared with them.
    /// </summary>
    private static readonly string[] ServiceFolders = ["logs", "updates"];
    private readonly string defaultDirectory;
    /// <summary>
    /// Serializes usage, cleanup and protection, so a protection cannot begin while a cleanup is
    /// deleting.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private int updateProtections;

    public LocalFileStorage()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "RallaLioAI"))
    {
    }

    public LocalFileStorage(string defaultDirectory)
    {
        // Kept as a full path so the path comparisons during cleanup hold.
        this.defaultDirectory = Path.GetFullPath(defaultDirectory);
        ConfiguredDirectory = ReadConfiguredDirectory();
        // An unusable choice falls back to the default for this run, while ConfiguredDirectory
        // still reports the choice.
        ActiveDirectory = ConfiguredDirectory is { } configured && IsUsable(configured) ? configured : this.defaultDirectory;
    }

    public string ActiveDirectory { get; }

    /// <summary>
    /// The folder chosen in the settings; it becomes active at the next start.
    /// </summary>
    public string? ConfiguredDirectory { get; private set; }

    public string MediaDirectory => Path.Combine(ActiveDirectory, "media");

    public async Task SaveMediaAsync(ArchivedMediaKind kind, ReadOnlyMemory<byte> bytes,
        CancellationToken cancellationToken)
    {
        var (folder, extension) = kind switch
        {
            ArchivedMediaKind.Screenshot => ("screenshots", ".png"),
            ArchivedMediaKind.VoiceInput => ("voice", ".wav"),
            _ => throw new ArgumentOutOfRangeException(nameof(kind))
        };
        var directory = Path.Combine(MediaDirectory, folder);
        LocalFilePathSafety.CreateDirectory(directory);
        // A millisecond timestamp plus a GUID keeps two saves in the same millisecond apart.
        // CreateNew refuses an existing file rather than overwrite it.
        var path = Path.Combine(directory, $"{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}-{Guid.NewGuid():N}{extension}");
        LocalFilePathSafety.ValidateFile(path);
        await using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096,
            FileOptions.Asynchronous);
        await stream.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
    }

    public async Task<LocalFilesUsage> GetUsageAsync(CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var skipped = 0;
            var media = Measure(Files([MediaDirectory], ref skipped));
            var service = Measure(Files(ServiceFolders.Select(name => Path.Combine(ActiveDirectory, name)), ref skipped));
            return new LocalFilesUsage(media.Count, media.Bytes, service.Count, service.Bytes, skipped);
        }
        finally { gate.Release(); }
    }

    public async Task<LocalFilesCleanupResult> ClearAsync(CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Refused outright while any update protection is held; nothing is listed or deleted.
            if (Volatile.Read(ref updateProtections) > 0) return new LocalFilesCleanupResult(0, 0, 0, true);
            var skipped = 0;
            var deleted = 0;
            var bytes = 0L;
            // Today's log is the running copy's open log: it stays on every platform, as Windows
            // refuses to delete it anyway.
            var currentLog = Path.Combine(ActiveDirectory, "logs", $"rallalio-{DateTime.UtcNow:yyyyMMdd}.log");
            foreach (var file in Files([MediaDirectory, .. ServiceFolders.Select(name => Path.Combine(ActiveDirectory, name))],
                         ref skipped))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Both sides are full paths built from ActiveDirectory, so an ordinal match is
                // enough.
                if (file.FullName == currentLog)
                {
                    skipped++;
                    continue;
                }

                try
                {
                    LocalFilePathSafety.ValidateFile(file.FullName);
                    // Length is read before the delete so the freed bytes can be counted.
                    var length = file.Length;
                    file.Delete();
                    deleted++;
                    bytes += length;
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    // A file in use or turned into a link stays.
                    skipped++;
                }
            }

            return new LocalFilesCleanupResult(deleted, bytes, skipped);
        }
        finally { gate.Release(); }
    }

    public async Task<IDisposable> ProtectUpdateFilesAsync(CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Dispose decrements outside the gate, so the counter changes only through Interlocked
            // and is read with Volatile.
            Interlocked.Increment(ref updateProtections);
            // Cleanup stays refused until the caller disposes this.
            return new UpdateProtection(this);
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Records the folder to use from the next start; null returns to the default folder.
    /// </summary>
    public async Task SetConfiguredDirectoryAsync(string? directory, CancellationToken cancellationToken)
    {
        var fullPath = directory is null ? null : Path.GetFullPath(directory);
        // The chosen folder is created now, so an unusable choice fails here rather than silently
        // at the next start.
        if (fullPath is not null) LocalFilePathSafety.CreateDirectory(fullPath);
        LocalFilePathSafety.CreateDirectory(defaultDirectory);
        var path = Path.Combine(defaultDirectory, LocationFileName);
        LocalFilePathSafety.ValidateFile(path);
        // The location file always lives in the default folder, which is why that folder is
        // created even when another is chosen.
        await File.WriteAllTextAsync(path, JsonSerializer.Serialize(new { directory = fullPath }), cancellationToken)
            .ConfigureAwait(false);
        // Set only after the write succeeds; ActiveDirectory keeps its value until restart.
        ConfiguredDirectory = fullPath;
    }

    private string? ReadConfiguredDirectory()
    {
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(defaultDirectory, LocationFileName)));
            // A relative or non-string value counts as no choice, and the default folder is used.
            return document.RootElement.TryGetProperty("directory", out var value) &&
                   value.ValueKind == JsonValueKind.String && Path.IsPathFullyQualified(value.GetString()!)
                ? Path.GetFullPath(value.GetString()!)
                : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    private static bool IsUsable(string directory)
    {
        try
        {
            LocalFilePathSafety.CreateDirectory(directory);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Lists the plain files under the given folders without following links; links and
    /// unreadable folders are counted as skipped.
    /// </summary>
    private static List<FileInfo> Files(IEnumerable<string> roots, ref int skipped)
    {
        var files = new List<FileInfo>();
        // Roots that do not exist are dropped without counting as skipped.
        var pending = new Stack<string>(roots.Where(Directory.Exists));
        while (pending.TryPop(out var directory))
        {
            try
            {
                LocalFilePathSafety.ValidateDirectory(directory);
                foreach (var entry in new DirectoryInfo(directory).EnumerateFileSystemInfos())
                {
                    // Links are counted but never followed or listed, so usage and cleanup stay
                    // inside the app's folders.
                    if (entry.Attributes.HasFlag(FileAttributes.ReparsePoint) || entry.LinkTarget is not null) skipped++;
                    else if (entry is DirectoryInfo child) pending.Push(child.FullName);
                    else if (entry is FileInfo file) files.Add(file);
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                skipped++;
            }
        }

        return files;
    }

    /// <summary>
    /// Lengths are summed as long, so totals past 2 GB do not overflow.
    /// </summary>
    private static (int Count, long Bytes) Measure(List<FileInfo> files) => (files.Count, files.Sum(file => file.Length));

    private sealed class UpdateProtection(LocalFileStorage owner) : IDisposable
    {
        private int released;

        public void Dispose()
        {
            // Exchange makes repeated Dispose calls decrement only once.
            if (Interlocked.Exchange(ref released, 1) == 0) Interlocked.Decrement(ref owner.updateProtections);
        }
    }
}
