/*
 * Binds the "Api" section to a base URL and two timeouts in seconds, defaulting to 30 and 300,
 * with range checks at startup.
 */
using System.ComponentModel.DataAnnotations;

namespace RallaLio.Infrastructure.Configuration;

/// <summary>
/// API configuration. Attributes allow startup
/// <c>ValidateDataAnnotations</c>.
/// </summary>
public sealed class ApiOptions
{
    public const string SectionName = "Api";

    [Required]
    public required Uri BaseUrl { get; init; }

    [Range(1, 300)]
    public int RequestTimeoutSeconds { get; init; } = 30;

    [Range(1, 3600)]
    public int StreamingTimeoutSeconds { get; init; } = 300;
}
