namespace RallaLio.Application.Contracts;

/// <summary>
/// Who started a request; sent as X-Input-Origin (user, demo, automatic), nothing when unspecified.
/// </summary>
public enum InputOrigin
{
    Unspecified = 0,
    User,
    Demo,
    Automatic
}
