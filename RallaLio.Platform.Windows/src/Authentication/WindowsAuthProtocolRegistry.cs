/*
 * Reads the rallalio protocol key through the merged classes view. It creates a per-user
 * registration under Software\Classes only when this call is the one that creates the key.
 * Creation returns false and writes nothing whenever the key already exists or appears in between.
 */
using Microsoft.Win32;

namespace RallaLio.Platform.Windows.Authentication;

/// <summary>Atomically reads and creates the exact command path in HKEY_CURRENT_USER classes.</summary>
internal sealed class WindowsAuthProtocolRegistry : IAuthProtocolRegistry
{
    private const string ProtocolName = "rallalio";
    private const int KeyReadWrite = 0x2001F;
    private const uint CreatedNewKey = 1;

    public AuthProtocolRegistrySnapshot ReadEffective()
    {
        EnsureWindows();
        using var key = Registry.ClassesRoot.OpenSubKey(ProtocolName);
        using var command = key?.OpenSubKey(@"shell\open\command");
        // The snapshot records whether the key exists, whether it carries a string URL Protocol
        // value, and the command's default value.
        return new(key is not null, key?.GetValue("URL Protocol") is string, command?.GetValue(null) as string);
    }

    public bool TryCreateCurrentUserRegistration(string executablePath)
    {
        EnsureWindows();
        if (ReadEffective().Exists)
            return false;
        // RegCreateKeyEx reports through disposition whether the key was newly created or already
        // existed. This lets a key made by another writer after the read above be left untouched.
        var status = RegCreateKeyEx(new(unchecked((int)0x80000001)), @"Software\Classes\rallalio", 0, null, 0, KeyReadWrite, 0, out var keyHandle, out var disposition);
        using (keyHandle)
        {
            if (status != 0)
                throw new System.ComponentModel.Win32Exception(status);
            if (disposition != CreatedNewKey)
                return false;
            using var key = RegistryKey.FromHandle(keyHandle);
            key.SetValue(string.Empty, "URL:RallaLio authentication", RegistryValueKind.String);
            key.SetValue("URL Protocol", string.Empty, RegistryValueKind.String);
            using var icon = key.CreateSubKey("DefaultIcon");
            icon?.SetValue(string.Empty, $"\"{executablePath}\",0", RegistryValueKind.String);
            using var command = key.CreateSubKey(@"shell\open\command");
            // The quoted path followed by the quoted argument placeholder, the same form the
            // ownership check compares against.
            command?.SetValue(string.Empty, $"\"{executablePath}\" \"%1\"", RegistryValueKind.String);
        }
        return true;
    }

    [System.Runtime.InteropServices.DllImport("advapi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int RegCreateKeyEx(IntPtr hKey, string lpSubKey, int reserved, string? lpClass, int options, int desiredAccess, IntPtr securityAttributes, out Microsoft.Win32.SafeHandles.SafeRegistryHandle result, out uint disposition);
    /// <summary>
    /// The registration adapter treats this PlatformNotSupportedException as a failed registration.
    /// </summary>
    private static void EnsureWindows() { if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException(); }
}
