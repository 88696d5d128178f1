namespace RallaLio.Platform.Abstractions;

/// <summary>
/// Provides non-sensitive platform information that is safe to show in a
/// diagnostic surface.
/// </summary>
public interface IPlatformInformationService
{
    string OperatingSystem { get; }

    string Architecture { get; }
}
