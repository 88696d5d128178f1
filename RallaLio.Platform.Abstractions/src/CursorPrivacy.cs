/*
 * Contracts for hiding the cursor over a protected window handle and for answering window messages
 * with an arrow or hidden cursor.
 */
namespace RallaLio.Platform.Abstractions;

public interface ICursorPrivacyService
{
    bool TryBegin(nint protectedWindowHandle);

    void End(nint protectedWindowHandle);
}

public interface IWindowCursorService
{
    void ApplyArrow();

    void Hide();

    bool TryHandleArrowMessage(uint message, out nint result);

    bool TryHandleHiddenMessage(uint message, out nint result);
}
