/*
 * An immutable description of one playback device: its id, its display name and whether it is the
 * default.
 */
namespace RallaLio.Platform.Abstractions;

public sealed record AudioOutputDevice(string Id, string DisplayName, bool IsDefault);
