using System.Diagnostics;

namespace RallaLio.Platform.MacOS.Updates;

/// <summary>
/// Runs one macOS tool directly, without a shell, and waits for it; arguments are passed as a list
/// so no path is ever parsed as shell text.
/// </summary>
internal sealed class MacOSUpdateCommandRunner : IMacOSUpdateCommandRunner
{
    public MacOSUpdateCommandResult Run(string executable, params string[] arguments)
    {
        var start = new ProcessStartInfo(executable)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start) ?? throw new InvalidOperationException($"{executable} could not be started.");
        // Both streams are read concurrently so a tool filling one pipe cannot block on the other.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return new MacOSUpdateCommandResult(process.ExitCode, output, error.GetAwaiter().GetResult());
    }
}
