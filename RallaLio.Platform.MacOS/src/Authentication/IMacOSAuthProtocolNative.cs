/*
 * Queries and claims protocol registration, reporting unavailable, current, other or unregistered
 * ownership.
 */
namespace RallaLio.Platform.MacOS.Authentication;

internal enum MacOSAuthRegistration
{
    Unavailable,
    CurrentApplication,
    OtherApplication,
    Unregistered
}

internal interface IMacOSAuthProtocolNative
{
    MacOSAuthRegistration GetRegistration();
    MacOSAuthRegistration RegisterCurrentBundle();
}
