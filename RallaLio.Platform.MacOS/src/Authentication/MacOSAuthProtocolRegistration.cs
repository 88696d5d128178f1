/*
 * Maps native auth protocol registration onto the platform-neutral IAuthProtocolRegistration
 * results. Both methods read the current owner first, and TryRegisterForCurrentApplication asks
 * the native layer to register only when nothing owns the protocol. An owner other than this app
 * becomes OwnedByAnotherApplication, while Unavailable and unknown values become Failed.
 */
using RallaLio.Platform.Abstractions;

namespace RallaLio.Platform.MacOS.Authentication;

public sealed class MacOSAuthProtocolRegistration : IAuthProtocolRegistration
{
    private readonly IMacOSAuthProtocolNative native;

    public MacOSAuthProtocolRegistration()
        : this(new MacOSAuthProtocolNative())
    {
    }

    internal MacOSAuthProtocolRegistration(IMacOSAuthProtocolNative native)
    {
        this.native = native;
    }

    public bool IsRegisteredForCurrentApplication()
    {
        try
        {
            return native.GetRegistration() == MacOSAuthRegistration.CurrentApplication;
        }
        catch (Exception exception) when (IsUnavailable(exception))
        {
            return false;
        }
    }

    public AuthProtocolRegistrationResult TryRegisterForCurrentApplication()
    {
        try
        {
            var registration = native.GetRegistration();
            // An existing owner, this app or another, is never overwritten; only Unregistered
            // triggers a register call.
            if (registration == MacOSAuthRegistration.Unregistered)
            {
                registration = native.RegisterCurrentBundle();
            }

            return registration switch
            {
                MacOSAuthRegistration.CurrentApplication => AuthProtocolRegistrationResult.Registered,
                MacOSAuthRegistration.OtherApplication => AuthProtocolRegistrationResult.OwnedByAnotherApplication,
                _ => AuthProtocolRegistrationResult.Failed
            };
        }
        catch (Exception exception) when (IsUnavailable(exception))
        {
            return AuthProtocolRegistrationResult.Failed;
        }
    }

    /// <summary>
    /// Only missing-library, missing-export, bad-image and unsupported-platform errors are
    /// swallowed; any other exception from the native layer reaches the caller.
    /// </summary>
    private static bool IsUnavailable(Exception exception) =>
        exception is DllNotFoundException or EntryPointNotFoundException or
            BadImageFormatException or PlatformNotSupportedException;
}
