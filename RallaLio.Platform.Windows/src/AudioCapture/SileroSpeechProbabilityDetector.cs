/*
 * Loads an embedded ONNX speech model, checks its SHA-256 digest against a fixed value, and scores
 * 512-sample 16 kHz frames for speech probability. The constructor wraps the input and state
 * arrays in tensors once, so Predict can write into those arrays in place before each Run. Each
 * Predict carries the model's returned state and the last 64 samples into the next call, and Reset
 * clears both to start a new stream.
 */
using System.Reflection;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace RallaLio.Platform.Windows.AudioCapture;

/// <summary>
/// Runs the packaged Silero VAD ONNX model behind the speech detector contract.
/// </summary>
internal sealed class SileroSpeechProbabilityDetector : ISpeechProbabilityDetector
{
    private const string PackagedModelName = "RallaLio.Platform.Windows.AudioCapture.Models.silero_vad.onnx";
    private const string PackagedModelSha256 = "597D30B3EC076608D059477BB14CFEFFDF951BF5CAE370D38F65D33BBFE82004";

    private readonly InferenceSession session;
    private readonly NamedOnnxValue[] inputs;
    /// <summary>
    /// The first 64 slots hold the tail of the previous frame and the remaining 512 hold the new
    /// samples, giving the [1, 576] input shape.
    /// </summary>
    private readonly float[] input = new float[576];
    /// <summary>
    /// Sized 2 × 1 × 128 to match the state tensor, and overwritten from the model output after
    /// every Run.
    /// </summary>
    private readonly float[] state = new float[256];

    public SileroSpeechProbabilityDetector()
    {
        using Stream mappedModel = typeof(SileroSpeechProbabilityDetector).Assembly.GetManifestResourceStream(PackagedModelName)
            ?? throw new InvalidOperationException("The packaged speech detector is missing.");
        using MemoryStream owned = new();
        // The bytes are buffered so the same array can be both hashed and passed to the session.
        mappedModel.CopyTo(owned);
        byte[] bytes = owned.ToArray();
        VerifyModel(bytes);

        using SessionOptions options = new()
        {
            InterOpNumThreads = 1,
            IntraOpNumThreads = 1,
            ExecutionMode = ExecutionMode.ORT_SEQUENTIAL,
            GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL
        };
        // The session is only built once the digest check has passed.
        session = new InferenceSession(bytes, options);
        inputs = [
            NamedOnnxValue.CreateFromTensor("input", new DenseTensor<float>(input, [1, 576])),
            NamedOnnxValue.CreateFromTensor("state", new DenseTensor<float>(state, [2, 1, 128])),
            NamedOnnxValue.CreateFromTensor("sr", new DenseTensor<long>(new long[] { 16_000L }, []))
        ];
    }

    internal static void VerifyModel(byte[] bytes)
    {
        // Convert.ToHexString returns uppercase hex, which matches the constant under the ordinal
        // comparison.
        string digest = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));
        if (!string.Equals(digest, PackagedModelSha256, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("The packaged speech detector failed its integrity check.");
        }
    }

    public float Predict(ReadOnlySpan<short> samples)
    {
        if (samples.Length != 512)
        {
            throw new ArgumentException("Silero requires 512 samples at 16 kHz.", nameof(samples));
        }

        for (int index = 0; index < samples.Length; index++)
        {
            // Dividing by 32768 maps samples into [-1, 1), for example -32768 becomes -1.0 and
            // 16384 becomes 0.5.
            input[index + 64] = samples[index] / 32768f;
        }

        using IDisposableReadOnlyCollection<DisposableNamedOnnxValue> results = session.Run(inputs);
        float probability = results.First(result => result.Name == "output").AsTensor<float>()[0];
        // Writes the new state into the array the state tensor was built from, so the next Run
        // continues from it.
        results.First(result => result.Name == "stateN").AsTensor<float>().ToArray().CopyTo(state, 0);
        // Copies input[512..575], the last 64 new samples, to input[0..63] as context for the next
        // frame.
        input.AsSpan(512, 64).CopyTo(input);
        return probability;
    }

    public void Reset()
    {
        // After clearing, the next Predict runs with zero context and zero state.
        Array.Clear(input);
        Array.Clear(state);
    }

    public void Dispose() => session.Dispose();
}
