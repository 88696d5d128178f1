namespace RallaLio.Infrastructure.SystemDesign;

/// <summary>
/// A request body that serializes to {}.
/// </summary>
internal sealed record EmptyBody;
