/*
 * Uses the desktop main window's storage provider and launcher; without a classic desktop lifetime
 * and main window, both methods do nothing. ChooseDirectoryAsync opens a single-folder picker at
 * the current folder when one is given and returns the local path of the pick. OpenDirectoryAsync
 * opens an existing folder with the system launcher.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using RallaLio.Desktop.Shared.Localization;

namespace RallaLio.Desktop.Shared.Settings;

/// <summary>
/// Picks and reveals folders through the main window's storage provider and launcher.
/// </summary>
internal sealed class StorageProviderLocalFileInteraction : ILocalFileInteraction
{
    public async Task<string?> ChooseDirectoryAsync(string? currentDirectory)
    {
        if (MainWindow is not { } window)
        {
            return null;
        }

        // A path that cannot be resolved gives a null start, so the picker chooses its own
        // location.
        var start = string.IsNullOrWhiteSpace(currentDirectory)
            ? null
            : await window.StorageProvider.TryGetFolderFromPathAsync(currentDirectory);
        var folders = await window.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = UiText.Get("Папка для локальных файлов"),
            AllowMultiple = false,
            SuggestedStartLocation = start
        });
        // Returns null when the user cancels or the picked folder has no local path.
        return folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
    }

    public async Task OpenDirectoryAsync(string directory)
    {
        if (MainWindow is { } window && Directory.Exists(directory))
        {
            await window.Launcher.LaunchDirectoryInfoAsync(new DirectoryInfo(directory));
        }
    }

    private static Window? MainWindow =>
        (global::Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
}
