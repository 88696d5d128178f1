using System.Globalization;

namespace RallaLio.Infrastructure.LocalFiles;

/// <summary>
/// Guards the app's own folders against links: a directory or file that is a reparse point
/// (symbolic link, junction) is refused with an IOException, so writes and deletes never follow a
/// link out of the app's folders.
/// </summary>
public static class LocalFilePathSafety
{
    public static void CreateDirectory(string path)
    {
        var fullPath = Path.GetFullPath(path);
        Directory.CreateDirectory(fullPath);
        ValidateDirectory(fullPath);
    }

    public static void ValidateDirectory(string path)
    {
        var info = new DirectoryInfo(Path.GetFullPath(path));
        if (!info.Exists) throw new DirectoryNotFoundException($"Directory '{info.FullName}' does not exist.");
        if (info.Attributes.HasFlag(FileAttributes.ReparsePoint) || info.LinkTarget is not null)
            throw new IOException($"Directory '{info.FullName}' is a link.");
    }

    /// <summary>
    /// An absent file is valid as long as its directory is; an existing one must be a plain file.
    /// </summary>
    public static void ValidateFile(string path)
    {
        var info = new FileInfo(Path.GetFullPath(path));
        ValidateDirectory(info.DirectoryName!);
        if (Directory.Exists(info.FullName)) throw new IOException($"'{info.FullName}' is a directory.");
        if (info.Exists && (info.Attributes.HasFlag(FileAttributes.ReparsePoint) || info.LinkTarget is not null))
            throw new IOException($"File '{info.FullName}' is a link.");
    }

    /// <summary>
    /// The app's own daily logs are named rallalio-yyyyMMdd.log with a real date.
    /// </summary>
    public static bool IsOwnedLogFileName(string fileName) =>
        fileName.Length == "rallalio-yyyyMMdd.log".Length &&
        fileName.StartsWith("rallalio-", StringComparison.Ordinal) &&
        fileName.EndsWith(".log", StringComparison.Ordinal) &&
        DateOnly.TryParseExact(fileName.AsSpan(9, 8), "yyyyMMdd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out _);
}
