/*
 * A contract that lists the available output devices and starts level monitoring on one of them by
 * id; the returned session type carries the name used for input levels, and a token can cancel it.
 */
namespace RallaLio.Platform.Abstractions;

using System.Collections.Generic;
using System.Threading;

public interface IAudioOutputDeviceService
{
    IReadOnlyList<AudioOutputDevice> GetOutputDevices();

    IAudioInputLevelMonitorSession StartOutputLevelMonitoring(
        string outputDeviceId,
        CancellationToken cancellationToken);
}
