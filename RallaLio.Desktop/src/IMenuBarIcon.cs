/*
 * Contract for a disposable menu bar icon that can report availability, raise show and close
 * requests, and take label text.
 */
namespace RallaLio.Desktop;

internal interface IMenuBarIcon : IDisposable
{
    bool IsAvailable { get; }

    event EventHandler? ShowRequested;
    event EventHandler? CloseRequested;

    void SetLabels(string show, string close);
}
