namespace RallaLio.Application.LocalFiles;

public enum ArchivedMediaKind
{
    Screenshot,
    VoiceInput
}

/// <summary>
/// The app's local folder: archived media, service files (logs, update downloads) and their
/// cleanup. Clearing is refused while update files are protected.
/// </summary>
public interface ILocalFileStorage
{
    string ActiveDirectory { get; }

    /// <summary>
    /// The folder chosen in the settings, used from the next start; null for the default folder.
    /// </summary>
    string? ConfiguredDirectory { get; }

    Task SetConfiguredDirectoryAsync(string? directory, CancellationToken cancellationToken);

    Task SaveMediaAsync(ArchivedMediaKind kind, ReadOnlyMemory<byte> bytes, CancellationToken cancellationToken);

    Task<LocalFilesUsage> GetUsageAsync(CancellationToken cancellationToken);

    Task<LocalFilesCleanupResult> ClearAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Keeps cleanup away from update downloads until the returned handle is disposed.
    /// </summary>
    Task<IDisposable> ProtectUpdateFilesAsync(CancellationToken cancellationToken);
}
