// Stand-in for the CoreAudio capture behind RallaLioMac's ib_audio_* calls: a "stand-in microphone"
// and system audio, each playing the 16 kHz mono 16-bit WAV file named by RALLALIO_STANDIN_MICROPHONE
// or RALLALIO_STANDIN_SYSTEM_AUDIO (silence when unset, and after the file ends), paced in real
// time as 100 ms MacOSAudioPacket chunks, with Ready, Stop and Completion as IMacOSAudioStream says.
// Convert another file with `sox in.wav -r 16000 -c 1 -b 16 out.wav`.
using System.Buffers.Binary;
using System.Diagnostics;
using RallaLio.Platform.Abstractions;
using RallaLio.Platform.MacOS.AudioCapture;

namespace RallaLio.Platform.StandIn;

internal sealed class StandInAudioNative : IMacOSAudioNative
{
    internal const string MicrophoneId = "standin:microphone";
    internal const string MicrophoneVariable = "RALLALIO_STANDIN_MICROPHONE";
    internal const string SystemAudioVariable = "RALLALIO_STANDIN_SYSTEM_AUDIO";
    private const int SampleRate = 16_000;
    private const int ChunkSamples = SampleRate / 10;

    /// <summary>
    /// This stub always lists just this one input, whatever hardware the Mac has, unlike CoreAudio,
    /// which lists the machine's actual input devices; Start then refuses any other microphone id.
    /// </summary>
    public IReadOnlyList<AudioInputDevice> GetInputs() => [new(MicrophoneId, "Stand-in microphone", true)];

    public IMacOSAudioStream Start(AudioCaptureOptions options, Action<MacOSAudioPacket> packet, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (!Enum.IsDefined(options.Source)) throw new ArgumentOutOfRangeException(nameof(options));
        if (options.Source != AudioCaptureSource.Microphone && !string.IsNullOrEmpty(options.SystemAudioDeviceId) &&
            options.SystemAudioDeviceId != MacOSAudioNative.SystemAudioId)
        {
            throw MacOSAudioNative.Failure(4);
        }
        if (options.Source != AudioCaptureSource.SystemAudio && !string.IsNullOrEmpty(options.MicrophoneDeviceId) &&
            options.MicrophoneDeviceId != MicrophoneId)
        {
            throw MacOSAudioNative.Failure(2);
        }
        cancellationToken.ThrowIfCancellationRequested();
        var sources = new List<(int Source, short[] Samples)>();
        if (options.Source != AudioCaptureSource.SystemAudio) sources.Add((0, Read(MicrophoneVariable)));
        if (options.Source != AudioCaptureSource.Microphone) sources.Add((1, Read(SystemAudioVariable)));
        return new Stream(sources, packet, cancellationToken);
    }

    private static short[] Read(string variable)
    {
        var path = Environment.GetEnvironmentVariable(variable);
        if (string.IsNullOrEmpty(path)) return [];
        byte[] file;
        try
        {
            file = File.ReadAllBytes(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new AudioCaptureException(AudioCaptureFailureReason.DeviceUnavailable, $"{variable}: {exception.Message}", exception);
        }
        // Walks the RIFF chunks for "fmt " (PCM, mono, 16 kHz, 16 bits) and "data".
        var format = false;
        for (var offset = 12; file.Length >= 12 && offset + 8 <= file.Length;)
        {
            var id = System.Text.Encoding.ASCII.GetString(file, offset, 4);
            var size = (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(file.AsSpan(offset + 4)), (uint)(file.Length - offset - 8));
            var body = file.AsSpan(offset + 8, size);
            if (id == "fmt " && size >= 16)
            {
                format = BinaryPrimitives.ReadInt16LittleEndian(body) == 1 && BinaryPrimitives.ReadInt16LittleEndian(body[2..]) == 1 &&
                    BinaryPrimitives.ReadInt32LittleEndian(body[4..]) == SampleRate && BinaryPrimitives.ReadInt16LittleEndian(body[14..]) == 16;
            }
            else if (id == "data" && format)
            {
                var samples = new short[size / 2];
                for (var index = 0; index < samples.Length; index++) samples[index] = BinaryPrimitives.ReadInt16LittleEndian(body[(index * 2)..]);
                return samples;
            }
            offset += 8 + size + (size & 1);
        }
        throw new AudioCaptureException(AudioCaptureFailureReason.DeviceUnavailable,
            $"{variable} must name a 16 kHz mono 16-bit PCM WAV file.");
    }

    private sealed class Stream : IMacOSAudioStream
    {
        private readonly TaskCompletionSource ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly TaskCompletionSource completed = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly CancellationTokenSource stop = new();
        private readonly CancellationTokenRegistration registration;

        internal Stream(List<(int Source, short[] Samples)> sources, Action<MacOSAudioPacket> packet, CancellationToken cancellationToken)
        {
            registration = cancellationToken.Register(() =>
            {
                ready.TrySetCanceled(cancellationToken);
                Stop();
            });
            _ = Task.Run(() => PumpAsync(sources, packet));
        }

        public Task Ready => ready.Task;

        public Task Completion => completed.Task;

        private async Task PumpAsync(List<(int Source, short[] Samples)> sources, Action<MacOSAudioPacket> packet)
        {
            Exception? failure = null;
            try
            {
                var clock = Stopwatch.StartNew();
                if (!stop.IsCancellationRequested) ready.TrySetResult();
                for (long position = 0; !stop.IsCancellationRequested; position += ChunkSamples)
                {
                    // A packet is handed on once its last sample has "been captured".
                    var due = TimeSpan.FromSeconds((double)(position + ChunkSamples) / SampleRate) - clock.Elapsed;
                    if (due > TimeSpan.Zero) await Task.Delay(due, stop.Token).ConfigureAwait(false);
                    foreach (var (source, samples) in sources)
                    {
                        var chunk = new short[ChunkSamples];
                        if (position < samples.Length)
                            samples.AsSpan((int)position, (int)Math.Min(ChunkSamples, samples.Length - position)).CopyTo(chunk);
                        packet(new MacOSAudioPacket(chunk, source, (double)(position + ChunkSamples) / SampleRate));
                    }
                }
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested)
            {
            }
            catch (Exception exception)
            {
                failure = exception;
            }
            // Completion is the final event: Ready is cancelled if it never came, and no packet
            // follows.
            registration.Dispose();
            if (failure is not null)
            {
                ready.TrySetException(failure);
                completed.TrySetException(failure);
            }
            else
            {
                ready.TrySetCanceled();
                completed.TrySetResult();
            }
        }

        public void Stop()
        {
            try
            {
                stop.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        public async ValueTask DisposeAsync()
        {
            Stop();
            await completed.Task.ConfigureAwait(false);
        }
    }
}
