using System.ComponentModel;
using System.Diagnostics;
using RallaLio.Platform.Abstractions;

namespace RallaLio.Platform.Windows.Updates;

/// <summary>
/// Starts the verified installer as a plain process, with no shell verb and no arguments; the
/// application shuts down once this returns true.
/// </summary>
internal sealed class WindowsAppInstallerLauncher : IAppInstallerLauncher
{
    public bool TryLaunch(string installerPath, int parentProcessId)
    {
        if (!Path.IsPathFullyQualified(installerPath) || !File.Exists(installerPath))
        {
            return false;
        }

        try
        {
            using var process = Process.Start(new ProcessStartInfo(installerPath)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(installerPath)!,
            });
            return process is not null;
        }
        catch (Exception exception) when (exception is Win32Exception or IOException or InvalidOperationException)
        {
            return false;
        }
    }
}
