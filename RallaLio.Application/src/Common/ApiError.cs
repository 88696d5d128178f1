namespace RallaLio.Application.Common;

/// <summary>
/// A backend error body: a machine code, a message and the per-field details of a validation
/// failure (empty when the body had none).
/// </summary>
public sealed record ApiError(
    string Code,
    string Message,
    IReadOnlyDictionary<string, string[]> Errors);
