/*
 * A contract for showing or hiding the application in the dock, returning whether the change was
 * applied.
 */
namespace RallaLio.Platform.Abstractions;

public interface IApplicationDockService
{
    bool TrySetVisible(bool visible);
}
