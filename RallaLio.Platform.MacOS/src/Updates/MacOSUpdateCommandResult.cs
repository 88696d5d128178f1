namespace RallaLio.Platform.MacOS.Updates;

/// <summary>
/// The exit code and captured output of one update tool run.
/// </summary>
internal sealed record MacOSUpdateCommandResult(int ExitCode, string StandardOutput, string StandardError);
