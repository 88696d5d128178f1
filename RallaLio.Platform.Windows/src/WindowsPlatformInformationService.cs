using System.Runtime.InteropServices;
using RallaLio.Platform.Abstractions;

namespace RallaLio.Platform.Windows;

internal sealed class WindowsPlatformInformationService : IPlatformInformationService
{
    public string OperatingSystem => "windows";

    /// <summary>
    /// This is the process architecture, not the machine's, so an x64 process running on Arm64
    /// reports "x64".
    /// </summary>
    public string Architecture => RuntimeInformation.ProcessArchitecture switch
    {
        System.Runtime.InteropServices.Architecture.Arm64 => "arm64",
        System.Runtime.InteropServices.Architecture.X64 => "x64",
        _ => "unknown"
    };
}
