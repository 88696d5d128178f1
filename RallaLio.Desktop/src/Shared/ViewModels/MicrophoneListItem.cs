/*
 * A microphone entry that adds no members, passing the id, name and both flags (false by default)
 * to the base.
 */
namespace RallaLio.Desktop.Shared.ViewModels;

public sealed class MicrophoneListItem : AudioDeviceListItem
{
    public MicrophoneListItem(string id, string displayName, bool isDefault = false, bool isFallbackName = false)
        : base(id, displayName, isDefault, isFallbackName)
    {
    }
}
