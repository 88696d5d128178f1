/*
 * A value-compared pair of an interface language code and its shown name.
 */
namespace RallaLio.Desktop.Shared.ViewModels;

public sealed record InterfaceLanguageOption(string Code, string DisplayName);
