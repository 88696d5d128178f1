/*
 * Supplies localized strings whose wording depends on the operating system, translating each
 * source text through UiText.Get.
 */
using RallaLio.Platform.Abstractions;

namespace RallaLio.Desktop.Shared.Localization;

internal static class PlatformUiText
{
    internal static string Settings(string source)
    {
        var text = UiText.Get(source);
        // The swap runs after translation and is ordinal, so it only changes text whose
        // translation contains "Windows" with that exact casing.
        return OperatingSystem.IsMacOS()
            ? text.Replace("Windows", "macOS", StringComparison.Ordinal)
            : text;
    }

    internal static string MacAudioPermission => UiText.Get(
        "Разрешите микрофон и запись экрана/системного звука в «Системные настройки → Конфиденциальность и безопасность», затем повторите запись.");

    internal static string MacScreenPermission => UiText.Get(
        "Разрешите запись экрана для RallaLio AI в «Системные настройки → Конфиденциальность и безопасность», затем повторите снимок.");

    /// <summary>
    /// Chooses between two fallback messages by the flag passed in rather than by querying the
    /// running operating system.
    /// </summary>
    internal static string SystemAudioFallback(bool isMacOS) => isMacOS
        ? UiText.Get("Выбранное ранее устройство недоступно. Используется звук всех приложений, кроме RallaLio AI.")
        : UiText.Get("Выбранное ранее устройство недоступно. Используются динамики по умолчанию.");
}
