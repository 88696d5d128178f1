/*
 * A system audio entry with no members of its own; the id, name and both optional flags go
 * straight to the base.
 */
namespace RallaLio.Desktop.Shared.ViewModels;

public sealed class SystemAudioListItem : AudioDeviceListItem
{
    public SystemAudioListItem(string id, string displayName, bool isDefault = false, bool isFallbackName = false)
        : base(id, displayName, isDefault, isFallbackName)
    {
    }
}
