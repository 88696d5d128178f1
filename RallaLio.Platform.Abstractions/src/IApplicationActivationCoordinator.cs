/*
 * A disposable contract that passes activation strings to a handler registered through Subscribe.
 */
namespace RallaLio.Platform.Abstractions;

using System;

public interface IApplicationActivationCoordinator : IDisposable
{
    void Subscribe(Action<string> handler);
}
