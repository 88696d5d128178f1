/*
 * A contract for windows that take clicks without becoming active. It can adjust style bits, apply
 * the passive mode to a handle, and handle raw mouse and pointer messages; each Try method says
 * whether it handled the message.
 */
namespace RallaLio.Platform.Abstractions;

using System;

public interface IWindowActivationService
{
	(uint Style, uint ExtendedStyle) ConfigurePassiveActivationStyle(
		uint style,
		uint extendedStyle,
		bool passive);

	void ApplyPassiveActivation(nint windowHandle, bool passive);

	/// <summary>
	/// The callbacks test whether a client point holds a passive target and dispatch the press for
	/// the given button.
	/// </summary>
	bool TryDispatchPassiveMousePress(
		nint windowHandle,
		uint message,
		nint wordParameter,
		nint messageParameter,
		Func<int, int, bool> isPassiveTargetAtClientPoint,
		Action<WindowMouseButton, Action> dispatch);

	bool TryHandleMouseActivation(
		uint message,
		nint messageParameter,
		Func<int, int, bool> allowsTextInputAtScreenPoint,
		out nint result);

	bool TryHandlePointerActivation(
		uint message,
		nint wordParameter,
		Func<int, int, bool> allowsTextInputAtScreenPoint,
		out nint result);
}
