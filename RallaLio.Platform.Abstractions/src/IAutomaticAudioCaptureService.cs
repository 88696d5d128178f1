/*
 * A contract that starts a capture session asynchronously; the output device id may be null, and
 * the token can cancel the start.
 */
namespace RallaLio.Platform.Abstractions;

using System.Threading;
using System.Threading.Tasks;

public interface IAutomaticAudioCaptureService
{
    Task<IAutomaticAudioCaptureSession> StartAsync(
        string? outputDeviceId,
        CancellationToken cancellationToken);
}
