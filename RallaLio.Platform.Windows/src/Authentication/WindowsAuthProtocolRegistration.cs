using System.Linq;
using RallaLio.Platform.Abstractions;

namespace RallaLio.Platform.Windows.Authentication;

/// <summary>Registers the current-user URL handler reported by <see cref="System.Environment.ProcessPath" />.</summary>
/// <remarks>Only <c>HKEY_CURRENT_USER</c> values are owned. The user class hive overrides machine registrations for this app.</remarks>
public sealed class WindowsAuthProtocolRegistration : IAuthProtocolRegistration
{
    private readonly IAuthProtocolRegistry registry;
    private readonly string executablePath;

    public WindowsAuthProtocolRegistration()
        : this(new WindowsAuthProtocolRegistry(), Environment.ProcessPath)
    {
    }

    internal WindowsAuthProtocolRegistration(IAuthProtocolRegistry registry, string? executablePath)
    {
        this.registry = registry;
        // The null-forgiving assignment is only sound because every public member rejects a null
        // path through IsEligibleExecutable before using it.
        this.executablePath = executablePath!;
    }

    /// <inheritdoc />
    public bool IsRegisteredForCurrentApplication()
    {
        if (!IsEligibleExecutable(executablePath))
            return false;
        // Registry permission or platform errors report "not registered" rather than propagating.
        try { return IsOwned(registry.ReadEffective()); }
        catch (Exception exception) when (IsRegistrationFailure(exception)) { return false; }
    }

    /// <inheritdoc />
    /// <remarks>An existing handler is never replaced; conflict resolution and deletion remain outside this adapter's ownership boundary.</remarks>
    public AuthProtocolRegistrationResult TryRegisterForCurrentApplication()
    {
        if (!IsEligibleExecutable(executablePath))
            return AuthProtocolRegistrationResult.Failed;
        try
        {
            var snapshot = registry.ReadEffective();
            if (IsOwned(snapshot))
                return AuthProtocolRegistrationResult.Registered;
            // Any existing key, even a partial or foreign one, counts as someone else's handler
            // and is left untouched.
            if (snapshot.Exists)
                return AuthProtocolRegistrationResult.OwnedByAnotherApplication;
            // The return value is ignored on purpose; the re-read decides the outcome, so losing a
            // creation race to another writer yields OwnedByAnotherApplication, and a key that never appeared
            // yields Failed.
            registry.TryCreateCurrentUserRegistration(executablePath);
            snapshot = registry.ReadEffective();
            return IsOwned(snapshot) ? AuthProtocolRegistrationResult.Registered : snapshot.Exists ? AuthProtocolRegistrationResult.OwnedByAnotherApplication : AuthProtocolRegistrationResult.Failed;
        }
        catch (Exception exception) when (IsRegistrationFailure(exception))
        {
            return AuthProtocolRegistrationResult.Failed;
        }
    }

    /// <summary>
    /// The URL Protocol marker must be present as well; a key with the right command but no marker
    /// is not treated as a working handler.
    /// </summary>
    private bool IsOwned(AuthProtocolRegistrySnapshot snapshot) =>
        snapshot.Exists && snapshot.HasUrlMarker && IsOwnedCommand(snapshot.Command, executablePath);

    private static bool IsRegistrationFailure(Exception exception) =>
        exception is System.Security.SecurityException or UnauthorizedAccessException or IOException
            or System.ComponentModel.Win32Exception or PlatformNotSupportedException;

    /// <summary>Returns whether an absolute path is safe to quote in a Windows command.</summary>
    /// <param name="path">Process path supplied by the operating system.</param>
    private static bool IsEligibleExecutable(string? path) =>
        !string.IsNullOrWhiteSpace(path) && Path.IsPathFullyQualified(path)
        && path.All(character => character != '"' && !char.IsControl(character))
        && string.Equals(Path.GetExtension(path), ".exe", StringComparison.OrdinalIgnoreCase)
        && !string.Equals(Path.GetFileName(path), "dotnet.exe", StringComparison.OrdinalIgnoreCase);

    /// <summary>Returns whether a command is exactly the quoted executable form this adapter owns.</summary>
    /// <param name="command">Registered open command string.</param>
    /// <param name="executablePath">Running Windows executable.</param>
    internal static bool IsOwnedCommand(string? command, string executablePath) =>
        string.Equals(command?.Trim(), $"\"{executablePath}\" \"%1\"", StringComparison.OrdinalIgnoreCase);
}
