/*
 * Declares reading the effective auth protocol registration as a snapshot and trying a
 * current-user registration for an executable.
 */
using Microsoft.Extensions.Logging;
using RallaLio.Platform.Abstractions;
using RallaLio.Platform.Windows.Telemetry;

namespace RallaLio.Platform.Windows.Authentication;

internal interface IAuthProtocolRegistry
{
    AuthProtocolRegistrySnapshot ReadEffective();
    bool TryCreateCurrentUserRegistration(string executablePath);
}
