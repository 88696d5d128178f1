using RallaLio.Platform.Abstractions;

namespace RallaLio.Platform.MacOS.Updates;

/// <summary>
/// Opens the downloaded update disk image in Finder, where the user drags the new application over
/// the old one; the running copy then quits, so the parent process id is not needed here.
/// </summary>
public sealed class MacOSAppInstallerLauncher : IAppInstallerLauncher
{
    private readonly IMacOSUpdateCommandRunner runner;

    public MacOSAppInstallerLauncher()
        : this(new MacOSUpdateCommandRunner())
    {
    }

    internal MacOSAppInstallerLauncher(IMacOSUpdateCommandRunner runner)
    {
        this.runner = runner;
    }

    public bool TryLaunch(string installerPath, int parentProcessId)
    {
        if (string.IsNullOrWhiteSpace(installerPath) || !Path.IsPathFullyQualified(installerPath) || !File.Exists(installerPath))
        {
            return false;
        }
        try
        {
            return runner.Run("/usr/bin/open", installerPath).ExitCode == 0;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or
            InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }
}
