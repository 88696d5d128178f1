/*
 * Loads an embedded ONNX speech-activity model, checks its SHA-256 hash, and runs it on 512-sample
 * 16 kHz frames to return one speech probability per frame. The input and state arrays are wrapped
 * once by tensors, so Predict updates them in place. It writes the new frame after a 64-sample
 * context, runs the session, copies the returned state back, and keeps the frame's last 64 samples
 * as context for the next call. Reset clears both arrays so the next frame starts with no history.
 */
using System.Security.Cryptography;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace RallaLio.Platform.MacOS.AudioCapture;

internal sealed class SileroSpeechProbabilityDetector : ISpeechProbabilityDetector
{
    private readonly InferenceSession session;
    private readonly NamedOnnxValue[] inputs;
    /// <summary>
    /// The first 64 entries hold the previous frame's tail, and the remaining 512 hold the current
    /// frame.
    /// </summary>
    private readonly float[] input = new float[64 + 512];
    /// <summary>
    /// Recurrent model state with shape [2, 1, 128], carried from one call to the next.
    /// </summary>
    private readonly float[] state = new float[2 * 128];
    public SileroSpeechProbabilityDetector()
    {
        using var stream = typeof(SileroSpeechProbabilityDetector).Assembly.GetManifestResourceStream("RallaLio.Platform.MacOS.AudioCapture.Models.silero_vad.onnx")
            ?? throw new InvalidOperationException("The packaged speech detector is missing.");
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        var bytes = memory.ToArray();
        VerifyModel(bytes);
        // Inference is limited to one thread and sequential execution.
        using var options = new SessionOptions { InterOpNumThreads = 1, IntraOpNumThreads = 1, ExecutionMode = ExecutionMode.ORT_SEQUENTIAL, GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL };
        session = new InferenceSession(bytes, options);
        inputs =
        [
            NamedOnnxValue.CreateFromTensor("input", new DenseTensor<float>(input, [1, input.Length], false)),
            NamedOnnxValue.CreateFromTensor("state", new DenseTensor<float>(state, [2, 1, 128], false)),
            NamedOnnxValue.CreateFromTensor("sr", new DenseTensor<long>(new long[] { 16_000 }, [], false))
        ];
    }
    internal static void VerifyModel(byte[] bytes)
    {
        const string expected = "597D30B3EC076608D059477BB14CFEFFDF951BF5CAE370D38F65D33BBFE82004";
        // Convert.ToHexString returns uppercase hex, so an ordinal comparison against the
        // uppercase constant is enough.
        if (!string.Equals(Convert.ToHexString(SHA256.HashData(bytes)), expected, StringComparison.Ordinal))
            throw new InvalidOperationException("The packaged speech detector failed its integrity check.");
    }
    public float Predict(ReadOnlySpan<short> samples)
    {
        if (samples.Length != 512)
            throw new ArgumentException("Silero requires 512 samples at 16 kHz.", nameof(samples));
        // Scales samples to about -1..1; for example, 16384 becomes 0.5.
        for (int i = 0; i < samples.Length; i++) input[64 + i] = samples[i] / 32768f;
        using var results = session.Run(inputs);
        var probability = results.First(result => result.Name == "output").AsTensor<float>()[0];
        results.First(result => result.Name == "stateN").AsTensor<float>().ToArray().CopyTo(state, 0);
        // Moves the last 64 samples of this frame to the front to serve as the next call's
        // context.
        input.AsSpan(512, 64).CopyTo(input.AsSpan());
        return probability;
    }
    public void Reset()
    {
        Array.Clear(input);
        Array.Clear(state);
    }
    public void Dispose() => session.Dispose();
}
