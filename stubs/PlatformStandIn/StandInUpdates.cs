// Stand-in for the macOS update tools (spctl, hdiutil, codesign, open): this machine runs no
// updater and trusts no installer, so every request is refused.
using RallaLio.Platform.MacOS.Updates;

namespace RallaLio.Platform.StandIn;

internal sealed class StandInUpdateCommandRunner : IMacOSUpdateCommandRunner
{
    public MacOSUpdateCommandResult Run(string executable, params string[] arguments) =>
        new(1, "", $"The stand-in platform runs no update tools ({executable} refused).");
}

internal sealed class StandInInstallerInspection : IMacOSInstallerInspection
{
    public bool Verify(string installerPath, string expectedVersion, string architecture) => false;
}
