/*
 * Contract for objects that are notified through a callback when the language changes.
 */
namespace RallaLio.Desktop.Shared.Localization;

internal interface ILanguageListener
{
    void LanguageChanged();
}
