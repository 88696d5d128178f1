namespace RallaLio.Desktop.Shared.ViewModels;

/// <summary>
/// Adds nothing to the base; the distinct type separates microphones from system audio.
/// </summary>
public sealed class MicrophoneListItem : AudioDeviceListItem
{
    public MicrophoneListItem(string Id, string DisplayName, bool isDefault = false, bool isFallbackName = false)
        : base(Id, DisplayName, isDefault, isFallbackName)
    {
    }
}
