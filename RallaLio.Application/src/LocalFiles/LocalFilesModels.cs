/*
 * Reports local file counts and byte totals split into media and service groups, and the deleted
 * and skipped totals from a cleanup; optional fields default to zero or false.
 */
namespace RallaLio.Application.LocalFiles;

public sealed record LocalFilesUsage(
    int MediaCount,
    long MediaBytes,
    int ServiceCount,
    long ServiceBytes,
    int SkippedFiles = 0);

public sealed record LocalFilesCleanupResult(
    int DeletedFiles,
    long DeletedBytes,
    int SkippedFiles,
    bool UpdateInProgress = false);
