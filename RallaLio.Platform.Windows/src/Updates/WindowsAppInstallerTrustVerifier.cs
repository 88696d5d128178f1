using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using RallaLio.Platform.Abstractions;

namespace RallaLio.Platform.Windows.Updates;

/// <summary>
/// Trusts a downloaded installer only when its Authenticode signature verifies, its signer's public
/// key is pinned, and its file version is the expected one.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed partial class WindowsAppInstallerTrustVerifier : IAppInstallerTrustVerifier
{
    /// <summary>
    /// SHA-256 (upper-case hex) of the publisher certificate's SubjectPublicKeyInfo. The sources do
    /// not state the publisher's key, so none is pinned and no installer is trusted until it is.
    /// </summary>
    private static readonly string[] PinnedPublisherKeys = [];
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    public bool IsTrustedPublisherKey(string publisherPublicKeySha256) =>
        !string.IsNullOrEmpty(publisherPublicKeySha256) &&
        PinnedPublisherKeys.Contains(publisherPublicKeySha256, StringComparer.OrdinalIgnoreCase);

    public bool IsTrustedInstaller(string installerPath, string expectedVersion)
    {
        if (!Path.IsPathFullyQualified(installerPath) || !File.Exists(installerPath) ||
            !Version.TryParse(expectedVersion, out var expected) || !HasValidSignature(installerPath))
        {
            return false;
        }

        try
        {
#pragma warning disable SYSLIB0057 // The signer of a signed file has no X509CertificateLoader equivalent.
            using var signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(installerPath));
#pragma warning restore SYSLIB0057
            var keyHash = Convert.ToHexString(SHA256.HashData(signer.PublicKey.ExportSubjectPublicKeyInfo()));
            return IsTrustedPublisherKey(keyHash) &&
                Version.TryParse(FileVersionInfo.GetVersionInfo(installerPath).FileVersion, out var actual) &&
                Normalize(actual) == Normalize(expected);
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    /// <summary>"1.2.3" and "1.2.3.0" name the same version.</summary>
    private static Version Normalize(Version version) =>
        new(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));

    /// <summary>WinVerifyTrust with the whole chain checked for revocation and no UI.</summary>
    private static unsafe bool HasValidSignature(string path)
    {
        fixed (char* filePath = path)
        {
            var file = new WintrustFileInfo { Size = (uint)sizeof(WintrustFileInfo), FilePath = (nint)filePath };
            var data = new WintrustData
            {
                Size = (uint)sizeof(WintrustData),
                UiChoice = 2, // WTD_UI_NONE
                RevocationChecks = 1, // WTD_REVOKE_WHOLECHAIN
                UnionChoice = 1, // WTD_CHOICE_FILE
                File = (nint)(&file),
                StateAction = 1, // WTD_STATEACTION_VERIFY
            };
            var guid = GenericVerifyV2;
            var status = WinVerifyTrust(-1, ref guid, ref data);
            // The verification state is always released, whatever the result.
            data.StateAction = 2; // WTD_STATEACTION_CLOSE
            WinVerifyTrust(-1, ref guid, ref data);
            return status == 0;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WintrustFileInfo
    {
        public uint Size;
        public nint FilePath;
        public nint File;
        public nint KnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WintrustData
    {
        public uint Size;
        public nint PolicyCallbackData;
        public nint SipClientData;
        public uint UiChoice;
        public uint RevocationChecks;
        public uint UnionChoice;
        public nint File;
        public uint StateAction;
        public nint StateData;
        public nint UrlReference;
        public uint ProviderFlags;
        public uint UiContext;
        public nint SignatureSettings;
    }

    [LibraryImport("wintrust.dll")]
    private static partial int WinVerifyTrust(nint window, ref Guid action, ref WintrustData data);
}
