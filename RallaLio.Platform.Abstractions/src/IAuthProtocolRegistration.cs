/*
 * Checks and registers an auth protocol for the running application; registration defaults to
 * Unavailable.
 */
namespace RallaLio.Platform.Abstractions;

public interface IAuthProtocolRegistration
{
    bool IsRegisteredForCurrentApplication();

    AuthProtocolRegistrationResult TryRegisterForCurrentApplication()
    {
        return AuthProtocolRegistrationResult.Unavailable;
    }
}
