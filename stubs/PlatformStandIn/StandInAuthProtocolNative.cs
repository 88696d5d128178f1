// Stand-in for LaunchServices' URL scheme registration (IBAuthGetRegistration/IBAuthRegister in
// RallaLioMac): records in a file under the app's local data folder which executable the rallalio
// scheme was registered to.
using RallaLio.Platform.MacOS.Authentication;

namespace RallaLio.Platform.StandIn;

internal sealed class StandInAuthProtocolNative(string? recordPath = null, string? application = null) : IMacOSAuthProtocolNative
{
    private readonly string recordPath = recordPath ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "RallaLioAI", "standin-rallalio-scheme.txt");
    private readonly string application = Path.GetFullPath(application ?? Environment.ProcessPath ?? AppContext.BaseDirectory);

    public MacOSAuthRegistration GetRegistration()
    {
        if (!File.Exists(recordPath)) return MacOSAuthRegistration.Unregistered;
        return string.Equals(File.ReadAllText(recordPath).Trim(), application, StringComparison.Ordinal)
            ? MacOSAuthRegistration.CurrentApplication
            : MacOSAuthRegistration.OtherApplication;
    }

    public MacOSAuthRegistration RegisterCurrentBundle()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(recordPath)!);
        File.WriteAllText(recordPath, application);
        return GetRegistration();
    }
}
