namespace RallaLio.Platform.Windows.Authentication;

/// <summary>What the effective registry view holds for the sign-in link scheme.</summary>
internal sealed record AuthProtocolRegistrySnapshot(bool Exists, bool HasUrlMarker, string? Command);
