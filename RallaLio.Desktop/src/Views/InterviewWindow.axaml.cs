/*
 * Keeps the window from taking focus when clicked on Windows, unless the click lands on an
 * editable text box. AttachActivationPolicy installs two Avalonia routed-event handlers and, where
 * a service and an HWND are available, a native message hook. Native activation messages go to
 * HandleActivationMessage, which asks the activation service to handle them. The service's
 * callbacks classify each click point through ClassifyClientTarget. SetNativePassiveActivation and
 * AllowIntentionalInputActivation switch the native passive mode off for a deliberate text-input
 * click and back on if the window still ends up inactive.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using RallaLio.Desktop.Shared.Input;
using RallaLio.Desktop.Shared.Privacy;
using RallaLio.Platform.Abstractions;
using RallaLio.Desktop.Shared.ViewModels;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using NativeMenu = Avalonia.Controls.NativeMenu;
using NativeMenuItem = Avalonia.Controls.NativeMenuItem;
using Markdig;

namespace RallaLio.Desktop.Views;

public partial class InterviewWindow : Window
{
	private const double InlineHintEdgeInset = 8;
	private const double InlineHintGap = 8;
	private const double InlineHintMaxWidth = 360;
	private const double DefaultDesignPanelHeight = 300;
	private const double MinimumDesignPanelHeight = 180;
	private const double MinimumDesignHistoryHeight = 96;
	private const double DesignPanelChromeHeight = 22;
	private int toggleWindowHotkeyId;
	private readonly FixedArrowCursorGuard fixedArrowCursorGuard;
	private readonly IGlobalHotkeyService? globalHotkeyService;
	private readonly MacOSWindowResizeController macOSWindowResizeController;
	private readonly PassiveWindowDragController passiveWindowDragController;
	private readonly HashSet<Control> hoveredResizeTargets = [];
	private IWindowPrivacyService? windowPrivacyService;
	private Control? hintedControl;
	private bool isShortcutHidden;
	private bool isGlobalToggleHotkeyRegistered;
	private bool isHotkeyHookAttached;
	private bool isWindowPrivacyRegistered;
	private nint registeredWindowHandle;
	private ShellViewModel? subscribedViewModel;
	private readonly Dictionary<int, ChatHotkeyRegistration> chatHotkeys = [];
	private readonly HashSet<Key> heldChatShortcutKeys = [];
	private readonly IWindowActivationService? windowActivationService;
	private readonly WindowFocusDiagnostics focusDiagnostics;
	private bool isActivationHookAttached;
	private bool isPointerFocusPolicyAttached;
	internal bool IsNativePassiveActivationRequested { get; private set; }
	private readonly List<string> chatHotkeyWarnings = [];
	private nint chatHotkeyWindowHandle;
	private int nextGlobalHotkeyId;
	private long hotkeyRegistrationRevision;
	private readonly List<MenuItem> modelMenuChoices = [];
	private DispatcherTimer? answerPresentationTimer;
	private readonly Stopwatch scrollToLatestClock = new();
	private DispatcherTimer? scrollToLatestTimer;
	private double previousScrollProgress;
	private double requestedDesignPanelHeight = DefaultDesignPanelHeight;
	private double designResizeStartY;
	private double designResizeStartHeight;
	private bool isResizingDesignPanel;
	private int voiceRecordingHotkeyId;
	private bool isGlobalVoiceHotkeyRegistered;
	private nint voiceHotkeyWindowHandle;
	private ShellViewModel? voiceHotkeyOwner;
	private string? voiceHotkeySessionId;
	private string? voiceHotkeyChatId;
	private bool isVoiceShortcutHeld;
	private string? voiceHotkeyWarning;
	private string? toggleHotkeyWarning;

	/// <summary>
	/// Passes null for every other dependency of the six-argument constructor.
	/// </summary>
	public InterviewWindow()
		: this(null, null, null, null, null, null)
	{
	}

	public InterviewWindow(IWindowPrivacyService? windowPrivacyService)
		: this(windowPrivacyService, null, null, null, null, null)
	{
	}

	private void SetNativePassiveActivation(bool passive)
	{
		// Passive mode is requested only on Windows and only when the view model reports the
		// PassiveActivation capability; otherwise false is recorded and sent, even if passive was
		// asked for.
		var request = passive && OperatingSystem.IsWindows()
			&& DataContext is ShellViewModel { Capabilities.PassiveActivation: true };
		IsNativePassiveActivationRequested = request;
		WindowTaskSwitcher.SetPassiveActivation(this, request);
	}

	/// <summary>
	/// Lifts passive mode so the pending activation can go through. The Background-priority post
	/// runs after that activation has had a chance to happen: if the policy is still attached, the
	/// window is visible and it is still not active, passive mode is restored.
	/// </summary>
	private void AllowIntentionalInputActivation()
	{
		SetNativePassiveActivation(false);
		Dispatcher.UIThread.Post(() =>
		{
			if (isPointerFocusPolicyAttached && IsVisible && !IsActive)
			{
				SetNativePassiveActivation(true);
			}
		}, DispatcherPriority.Background);
	}

	private void AttachActivationPolicy()
	{
		// Routed handlers are added once, guarded by the flag. The tunnel route lets the press be
		// seen before child controls handle it. handledEventsToo on GettingFocus catches focus
		// moves that other handlers already marked.
		if (!isPointerFocusPolicyAttached)
		{
			AddHandler(PointerPressedEvent, HandleEditablePointerPressed, RoutingStrategies.Tunnel, handledEventsToo: false);
			AddHandler(InputElement.GettingFocusEvent, HandlePointerGettingFocus, RoutingStrategies.Bubble, handledEventsToo: true);
			isPointerFocusPolicyAttached = true;
		}

		// The native hook needs the service, Windows and an HWND handle. Only a ShellViewModel
		// whose PassiveActivation is explicitly false blocks it; a DataContext of another type
		// does not.
		if (isActivationHookAttached ||
			windowActivationService == null ||
			!OperatingSystem.IsWindows() ||
			DataContext is ShellViewModel { Capabilities.PassiveActivation: false } ||
			TryGetPlatformHandle()?.HandleDescriptor != "HWND")
		{
			return;
		}

		Win32Properties.AddWndProcHookCallback(this, HandleActivationMessage);
		isActivationHookAttached = true;
	}

	private void DetachActivationPolicy()
	{
		// Only the local flag is cleared here; WindowTaskSwitcher is not called, so whatever
		// native state it holds is left as it was.
		IsNativePassiveActivationRequested = false;
		if (isPointerFocusPolicyAttached)
		{
			RemoveHandler(PointerPressedEvent, HandleEditablePointerPressed);
			RemoveHandler(InputElement.GettingFocusEvent, HandlePointerGettingFocus);
			isPointerFocusPolicyAttached = false;
		}

		if (!isActivationHookAttached)
		{
			return;
		}

		Win32Properties.RemoveWndProcHookCallback(this, HandleActivationMessage);
		isActivationHookAttached = false;
	}

	private IntPtr HandleActivationMessage(
		IntPtr handle,
		uint message,
		IntPtr wParam,
		IntPtr lParam,
		ref bool handled)
	{
		// Three handlers are tried in turn: passive mouse-press forwarding, pointer activation
		// (using wParam), then mouse activation (using lParam). The first one that succeeds marks
		// the message handled and supplies the return value; if none do, zero is returned with
		// handled left unchanged.
		var target = WindowFocusTargetCategory.Unavailable;
		if (handled || DataContext is not ShellViewModel { Capabilities.PassiveActivation: true })
		{
			TraceNativeFocus(message, handled, IntPtr.Zero, target);
			return IntPtr.Zero;
		}

		var platform = PlatformImpl;
		// The forwarded press is posted to the UI thread, because this runs inside the native
		// message hook. It is attempted only when the platform has an input implementation.
		if (platform?.Input is not null && windowActivationService?.TryDispatchPassiveMousePress(
			handle,
			message,
			wParam,
			lParam,
			IsPassiveTargetAtClientPoint,
			(button, continueActivation) => Dispatcher.UIThread.Post(
				() => PassiveMousePressForwarder.Forward(platform, button, continueActivation))) == true)
		{
			handled = true;
			TraceNativeFocus(message, handled, IntPtr.Zero, target);
			return IntPtr.Zero;
		}

		if (windowActivationService?.TryHandlePointerActivation(
			message, wParam, (x, y) => (target = ClassifyClientTarget(new Point(
				x / RenderScaling,
				y / RenderScaling))) == WindowFocusTargetCategory.Passive, out var pointerResult) == true)
		{
			handled = true;
			// A click classified as Editable re-enables activation, so a text box can still take
			// focus through the native path.
			if (target == WindowFocusTargetCategory.Editable)
			{
				AllowIntentionalInputActivation();
			}

			TraceNativeFocus(message, handled, pointerResult, target);
			return pointerResult;
		}

		if (windowActivationService?.TryHandleMouseActivation(
			message, lParam, (x, y) => (target = ClassifyClientTarget(new Point(
				x / RenderScaling,
				y / RenderScaling))) == WindowFocusTargetCategory.Passive, out var result) != true)
		{
			TraceNativeFocus(message, handled, IntPtr.Zero, target);
			return IntPtr.Zero;
		}

		handled = true;
		if (target == WindowFocusTargetCategory.Editable)
		{
			AllowIntentionalInputActivation();
		}

		TraceNativeFocus(message, handled, result, target);
		return result;
	}

	private void TraceNativeFocus(uint message, bool handled, IntPtr result, WindowFocusTargetCategory target)
	{
		// Returning early avoids building a snapshot when nothing would be recorded.
		if (!focusDiagnostics.IsEnabled)
		{
			return;
		}

		focusDiagnostics.RecordNativeMessage(message, handled, result, FocusSnapshot(target));
	}

	private WindowFocusSnapshot FocusSnapshot(WindowFocusTargetCategory target)
		=> new(
			IsActive,
			IsEnabled,
			DataContext is ShellViewModel { Capabilities.PassiveActivation: true },
			target,
			IsNativePassiveActivationRequested);

	/// <summary>
	/// Converts device-pixel client coordinates to layout units before classifying.
	/// </summary>
	internal bool IsPassiveTargetAtClientPoint(int x, int y)
		=> ClassifyClientTarget(new Point(x / RenderScaling, y / RenderScaling)) == WindowFocusTargetCategory.Passive;

	private WindowFocusTargetCategory ClassifyClientTarget(Point point)
	{
		// Returns Unavailable while passive activation is off, the window is disabled, or any
		// owned window is visible, so an open dialog is never treated as a passive target.
		if (DataContext is not ShellViewModel { Capabilities.PassiveActivation: true }
			|| !IsEnabled
			|| OwnedWindows.Any(static window => window.IsVisible))
		{
			return WindowFocusTargetCategory.Unavailable;
		}

		if (!new Rect(Bounds.Size).Contains(point))
		{
			return WindowFocusTargetCategory.Outside;
		}

		// While a mandatory update is required, every point inside the window is Passive, text
		// boxes included, so none of them can activate the window.
		if (DataContext is ShellViewModel { IsMandatoryUpdateRequired: true })
		{
			return WindowFocusTargetCategory.Passive;
		}

		return IsEditableInput(this.InputHitTest(point, false) as Visual)
			? WindowFocusTargetCategory.Editable
			: WindowFocusTargetCategory.Passive;
	}

	private void HandleEditablePointerPressed(object? sender, PointerPressedEventArgs args)
	{
		// Acts only when both the event source and the hit-test classification agree the target is
		// editable. A mandatory update makes the classification Passive, so the press is then
		// ignored.
		if (!OperatingSystem.IsWindows() ||
			!IsVisible ||
			args.Handled ||
			!IsEditableInput(args.Source as Visual) ||
			ClassifyClientTarget(args.GetPosition(this)) != WindowFocusTargetCategory.Editable)
		{
			return;
		}

		AllowIntentionalInputActivation();
		Activate();
	}

	private void HandlePointerGettingFocus(object? sender, FocusChangingEventArgs args)
	{
		if (DataContext is not ShellViewModel { Capabilities.PassiveActivation: true })
		{
			return;
		}

		var editable = IsEditableInput(args.NewFocusedElement as Visual);
		// Focus moves by keyboard or other non-pointer means, and pointer focus onto a text box,
		// are allowed and lift passive mode. Pointer focus onto anything else is cancelled, so
		// clicking a button does not pull focus into the window.
		if (editable || args.NavigationMethod != NavigationMethod.Pointer)
		{
			AllowIntentionalInputActivation();
		}
		else
		{
			args.TryCancel();
		}

		// The mapping sends any navigation method it does not list to Other. The snapshot reports
		// only Editable or Passive, from the focus target rather than a hit test.
		if (focusDiagnostics.IsEnabled)
		{
			var navigation = args.NavigationMethod switch
			{
				NavigationMethod.Pointer => WindowFocusNavigation.Pointer,
				NavigationMethod.Tab => WindowFocusNavigation.Tab,
				NavigationMethod.Directional => WindowFocusNavigation.Directional,
				NavigationMethod.Unspecified => WindowFocusNavigation.Unspecified,
				_ => WindowFocusNavigation.Other
			};
			focusDiagnostics.RecordGettingFocus(
				navigation,
				args.Canceled,
				FocusSnapshot(editable ? WindowFocusTargetCategory.Editable : WindowFocusTargetCategory.Passive));
		}
	}

	/// <summary>
	/// Takes screen pixels and converts them to client layout units with PointToClient before
	/// classifying.
	/// </summary>
	internal bool IsTextInputAtScreenPoint(int x, int y)
		=> ClassifyClientTarget(this.PointToClient(new PixelPoint(x, y))) == WindowFocusTargetCategory.Editable;

	/// <summary>
	/// Walks the target and its visual ancestors, so a hit on a part inside a TextBox still counts.
	/// The box must be effectively enabled, effectively visible and not read-only; a null target
	/// yields false.
	/// </summary>
	private static bool IsEditableInput(Visual? target)
		=> target?.GetSelfAndVisualAncestors().OfType<TextBox>().Any(input =>
			input.IsEffectivelyEnabled && input.IsEffectivelyVisible && !input.IsReadOnly) == true;
}
