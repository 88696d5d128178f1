/*
 * Rejects blank or relative paths, missing files and blank versions, then hands the image and this
 * process's architecture to the inspection. IsTrustedPublisherKey returns false for every key, so
 * trust rests on the inspection alone.
 */
using System.Runtime.InteropServices;
using RallaLio.Platform.Abstractions;

namespace RallaLio.Platform.MacOS.Updates;

/// <summary>
/// On macOS an update is trusted through Apple's signing and notarisation of the disk image, which
/// the inspection checks; no raw publisher key is trusted.
/// </summary>
public sealed class MacOSAppInstallerTrustVerifier : IAppInstallerTrustVerifier
{
    private readonly IMacOSInstallerInspection inspection;

    public MacOSAppInstallerTrustVerifier()
        : this(new MacOSInstallerInspection(new MacOSUpdateCommandRunner()))
    {
    }

    internal MacOSAppInstallerTrustVerifier(IMacOSInstallerInspection inspection)
    {
        this.inspection = inspection;
    }

    public bool IsTrustedPublisherKey(string publisherPublicKeySha256) => false;

    public bool IsTrustedInstaller(string installerPath, string expectedVersion)
    {
        // A relative path would depend on the current directory, so only fully qualified paths
        // reach the tools.
        if (string.IsNullOrWhiteSpace(installerPath) || string.IsNullOrWhiteSpace(expectedVersion) ||
            !Path.IsPathFullyQualified(installerPath) || !File.Exists(installerPath))
        {
            return false;
        }
        try
        {
            return inspection.Verify(installerPath, expectedVersion,
                MacOSPlatformInformationService.GetArchitecture(RuntimeInformation.ProcessArchitecture));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or
            InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // Tool-launch and file errors count as untrusted; other exceptions still propagate.
            return false;
        }
    }
}
