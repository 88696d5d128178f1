/*
 * Abstracts choosing and opening a local directory; the chosen directory may come back null.
 */
namespace RallaLio.Desktop.Shared.Settings;

public interface ILocalFileInteraction
{
    Task<string?> ChooseDirectoryAsync(string? currentDirectory);

    Task OpenDirectoryAsync(string directory);
}
