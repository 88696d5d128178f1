/*
 * Seams for running an executable with arguments and checking an installer's version and
 * architecture.
 */
namespace RallaLio.Platform.MacOS.Updates;

internal interface IMacOSUpdateCommandRunner
{
    MacOSUpdateCommandResult Run(string executable, params string[] arguments);
}

internal interface IMacOSInstallerInspection
{
    bool Verify(string installerPath, string expectedVersion, string architecture);
}
