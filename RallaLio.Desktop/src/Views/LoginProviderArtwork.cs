/*
 * Identifies a login provider's artwork; Unknown is the enum's default value.
 */
namespace RallaLio.Desktop.Views;

internal enum LoginProviderArtwork
{
    Unknown,
    Google,
    Yandex,
    Vk
}
