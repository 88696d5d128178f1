/*
 * Exposes this app's auth protocol registration state and a request to register the current
 * bundle, both read through the RallaLioMac native library; off macOS each returns Unavailable
 * without touching that library, and on macOS the native int is cast to MacOSAuthRegistration
 * without any range check.
 */
using System.Runtime.InteropServices;

namespace RallaLio.Platform.MacOS.Authentication;

internal sealed class MacOSAuthProtocolNative : IMacOSAuthProtocolNative
{
    public MacOSAuthRegistration GetRegistration()
    {
        if (!OperatingSystem.IsMacOS())
        {
            return MacOSAuthRegistration.Unavailable;
        }
        return (MacOSAuthRegistration)IBAuthGetRegistration();
    }

    public MacOSAuthRegistration RegisterCurrentBundle()
    {
        if (!OperatingSystem.IsMacOS())
        {
            return MacOSAuthRegistration.Unavailable;
        }
        return (MacOSAuthRegistration)IBAuthRegister();
    }

    [DllImport("RallaLioMac", CallingConvention = CallingConvention.Cdecl)]
    private static extern int IBAuthGetRegistration();

    [DllImport("RallaLioMac", CallingConvention = CallingConvention.Cdecl)]
    private static extern int IBAuthRegister();
}
