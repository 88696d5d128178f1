/*
 * Pairs an audio capture source with the name shown for it in a list, and offers a localized form
 * of that name.
 */
using RallaLio.Desktop.Shared.Localization;
using RallaLio.Platform.Abstractions;

namespace RallaLio.Desktop.Shared.ViewModels;

public sealed class AudioSourceListItem : LocalizedObservableObject
{
    public AudioSourceListItem(AudioCaptureSource source, string displayName)
    {
        Source = source;
        DisplayName = displayName;
    }

    public AudioCaptureSource Source { get; }
    public string DisplayName { get; }
    /// <summary>
    /// Recomputed on every read, with the stored display name used as the lookup key.
    /// </summary>
    public string LocalizedDisplayName => UiText.Get(DisplayName, null);
}
