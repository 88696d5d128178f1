namespace RallaLio.Platform.MacOS.Updates;

/// <summary>
/// Checks a downloaded update disk image with the macOS tools: Gatekeeper must accept the image's
/// signature and notarisation, and the application inside must carry a valid signature, the
/// expected bundle version and a slice for this architecture. The image is mounted read-only and
/// always detached again.
/// </summary>
internal sealed class MacOSInstallerInspection(IMacOSUpdateCommandRunner runner) : IMacOSInstallerInspection
{
    public bool Verify(string installerPath, string expectedVersion, string architecture)
    {
        if (runner.Run("/usr/sbin/spctl", "--assess", "--type", "open", "--context", "context:primary-signature", installerPath).ExitCode != 0)
        {
            return false;
        }

        var mountPoint = Directory.CreateTempSubdirectory("RallaLioUpdate.").FullName;
        try
        {
            if (runner.Run("/usr/bin/hdiutil", "attach", "-nobrowse", "-readonly", "-noautoopen", "-mountpoint", mountPoint, installerPath).ExitCode != 0)
            {
                return false;
            }
            try
            {
                // The image must hold exactly one application bundle at its root.
                var applications = Directory.GetDirectories(mountPoint, "*.app");
                if (applications.Length != 1) return false;
                var application = applications[0];
                var plist = Path.Combine(application, "Contents", "Info.plist");
                var version = runner.Run("/usr/libexec/PlistBuddy", "-c", "Print :CFBundleShortVersionString", plist);
                var executable = runner.Run("/usr/libexec/PlistBuddy", "-c", "Print :CFBundleExecutable", plist);
                if (runner.Run("/usr/bin/codesign", "--verify", "--deep", "--strict", application).ExitCode != 0 ||
                    version.ExitCode != 0 || version.StandardOutput.Trim() != expectedVersion || executable.ExitCode != 0)
                {
                    return false;
                }
                // lipo names the Intel slice x86_64 where the platform reports x64.
                var slices = runner.Run("/usr/bin/lipo", "-archs", Path.Combine(application, "Contents", "MacOS", executable.StandardOutput.Trim()));
                var slice = architecture == "x64" ? "x86_64" : architecture;
                return slices.ExitCode == 0 && slices.StandardOutput.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Contains(slice);
            }
            finally
            {
                runner.Run("/usr/bin/hdiutil", "detach", mountPoint, "-force");
            }
        }
        finally
        {
            try { Directory.Delete(mountPoint); } catch (IOException) { }
        }
    }
}
