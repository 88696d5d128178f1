namespace RallaLio.Application;

/// <summary>
/// Application-wide facts shown by the shell.
/// </summary>
public sealed class ApplicationState
{
    public string ProductName { get; } = "RallaLio AI";
}
