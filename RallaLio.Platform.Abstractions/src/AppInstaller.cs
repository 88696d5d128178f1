namespace RallaLio.Platform.Abstractions;

/// <summary>
/// Verifies a signed App Installer without granting it a raw Process.Start shell.
/// </summary>
public interface IAppInstallerTrustVerifier
{
    /// <summary>
    /// Takes a SHA-256 digest of the publisher key as a string, not the key itself.
    /// </summary>
    bool IsTrustedPublisherKey(string publisherPublicKeySha256);

    bool IsTrustedInstaller(string installerPath, string expectedVersion);
}

public interface IAppInstallerLauncher
{
    bool TryLaunch(string installerPath, int parentProcessId);
}
