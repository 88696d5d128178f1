/*
 * Record giving one input device's identifier, display name and default flag.
 */
namespace RallaLio.Platform.Abstractions;

public sealed record AudioInputDevice(string Id, string DisplayName, bool IsDefault);
