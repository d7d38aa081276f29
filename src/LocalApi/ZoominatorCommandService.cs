/*
 * Turns local API requests into actions on the overlay controller and the shared drawing state,
 * and reports the results back as status objects. Named commands are matched against a fixed alias
 * table. A launch first resolves a physical display, tears down whatever overlay is running and
 * starts the requested mode. It then records a session id, mode and display under one lock. Status
 * queries read the controller's flags and drop that recorded session once no overlay flag is set;
 * when nothing was recorded, they infer the mode from the flags.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using Zoominator.App.Models;
using Zoominator.App.Services;
using DrawMode = Zoominator.App.Models.DrawMode;

namespace Zoominator.App.LocalApi;

internal sealed class ZoominatorCommandService
{
    private readonly ZoominatorState _state;
    private readonly OverlayController _overlayController;
    /// <summary>
    /// Guards the three session fields below, which are written and cleared together, so a reader
    /// never sees an id paired with another launch's mode or display.
    /// </summary>
    private readonly object _sessionGate = new();
    private string? _activeSessionId;
    private ZoominatorOverlayMode? _activeMode;
    private ZoominatorDisplayDto? _activeTargetDisplay;

    public ZoominatorCommandService(ZoominatorState state, OverlayController overlayController)
    {
        _state = state;
        _overlayController = overlayController;
    }

    public ZoominatorStatus GetStatus()
    {
        return _overlayController.GetStatus();
    }

    /// <summary>
    /// Flattens the catalog's sections into one list and carries each section's title alongside its
    /// shortcuts. Entries with a null id are skipped, so every response has an id for the
    /// global-shortcut check.
    /// </summary>
    public IReadOnlyList<ShortcutResponse> GetShortcuts()
    {
        return KeyboardShortcutCatalog.Create(_state)
            .SelectMany(section => section.Shortcuts
                .Where(shortcut => shortcut.Id is not null)
                .Select(shortcut => new ShortcutResponse(
                    shortcut.Id!,
                    section.Title,
                    shortcut.Shortcut,
                    ToKeyboardinatorCombo(shortcut.Shortcut),
                    shortcut.Action,
                    shortcut.IsEditable,
                    KeyboardShortcutCatalog.IsGlobalShortcut(shortcut.Id!))))
            .ToArray();
    }

    /// <summary>
    /// Target bounds are resolved once up front, even for commands that ignore them. The name is
    /// lowered invariantly, so "Zoom-In" and "zoom-in" hit the same case. Any known command returns
    /// Success with a status read after the action ran, even when a value-taking command found
    /// nothing usable and did nothing. Only an unknown name returns Failure.
    /// </summary>
    public ZoominatorCommandResult ExecuteCommand(string command, CommandRequest request)
    {
        var target = request.ResolveTargetBounds();

        switch (command.ToLowerInvariant())
        {
            case "toggle":
                _overlayController.Toggle();
                break;
            case "toggle-zoom":
            case "zoom":
                _overlayController.ToggleZoom(target);
                break;
            case "launch-zoom":
            case "start-zoom":
                _overlayController.Enable(2.0, target);
                break;
            case "enable":
                _overlayController.Enable(targetBounds: target);
                break;
            case "draw":
            case "annotate":
                _overlayController.Annotate(target);
                break;
            case "launch-draw":
            case "start-draw":
                _overlayController.Annotate(target);
                break;
            case "livedraw":
            case "live-draw":
            case "toggle-livedraw":
            case "toggle-live-draw":
                _overlayController.ToggleLiveDraw(target);
                break;
            case "start-live-draw":
            case "launch-livedraw":
            case "launch-live-draw":
            case "start-livedraw":
                _overlayController.EnsureLiveDraw(target);
                break;
            case "livezoom":
            case "live-zoom":
                _overlayController.ToggleLiveZoom(target);
                break;
            case "start-live-zoom":
            case "launch-livezoom":
            case "launch-live-zoom":
            case "start-livezoom":
                _overlayController.EnsureLiveZoom(target);
                break;
            // Clears the recorded session unconditionally, unlike the exit commands below.
            case "disable":
                _overlayController.Disable();
                ClearActiveSession();
                break;
            // The session is cleared only when the status read afterwards reports no overlay flag
            // set, so a session whose overlay is still reported active survives.
            case "exit":
            case "exit-drawing-mode":
            case "exit-overlay":
                _overlayController.ExitDrawingMode();
                ClearActiveSessionIfInactive();
                break;
            case "zoom-in":
                _overlayController.ZoomIn();
                break;
            case "zoom-out":
                _overlayController.ZoomOut();
                break;
            case "mode":
                // TryParse also accepts numeric strings, so a string such as "99" parses even if
                // no member has that value; IsDefined drops such values, and the command still
                // reports success.
                if (Enum.TryParse<DrawMode>(request.Value, true, out var mode) && Enum.IsDefined(mode))
                {
                    _overlayController.SetDrawMode(mode);
                }
                break;
            case "draw-style":
            case "drawing-style":
            case "style":
                if (Enum.TryParse<DrawMode>(request.Value, true, out var style))
                {
                    _overlayController.SetDrawStyle(style);
                }
                break;
            case "tool":
            case "draw-tool":
            case "drawing-tool":
                if (Enum.TryParse<DrawMode>(request.Value, true, out var tool))
                {
                    _overlayController.SetDrawingTool(tool);
                }
                break;
            case "white-board":
            case "whiteboard":
                _overlayController.RenderBoard(DrawMode.BoardWhiteboard);
                break;
            case "black-board":
            case "blackboard":
                _overlayController.RenderBoard(DrawMode.BoardBlackboard);
                break;
            // Named colors are mapped to fixed hex strings, and anything else is stored exactly as
            // sent. The new color also goes to the selected shape, if there is one, and
            // NotifyShapeChanged is raised so that edit is announced.
            case "color":
                if (!string.IsNullOrWhiteSpace(request.Value))
                {
                    var color = NormalizeColor(request.Value);
                    _state.SetDrawColor(color);
                    var selectedShape = _state.GetSelectedShape();
                    if (selectedShape is not null)
                    {
                        selectedShape.Color = color;
                        _state.NotifyShapeChanged();
                    }
                }
                break;
            // A missing Number is ignored, and any provided value goes straight to the state with
            // no range check here.
            case "width":
                if (request.Number is not null)
                {
                    _state.SetLineWidth(request.Number.Value);
                }
                break;
            // Only text and text-arrow shapes take the new size. They take the value read back
            // from the state after SetFontSize, not the raw request number.
            case "fontsize":
            case "font-size":
                if (request.Number is not null)
                {
                    _state.SetFontSize(request.Number.Value);
                    var selectedShape = _state.GetSelectedShape();
                    if (selectedShape is not null &&
                        selectedShape.Mode is DrawMode.Text or DrawMode.TextArrow)
                    {
                        selectedShape.FontSize = _state.FontSize;
                        _state.NotifyShapeChanged();
                    }
                }
                break;
            case "hide-shapes":
                _state.SetShapesVisible(false);
                break;
            case "show-shapes":
                _state.SetShapesVisible(true);
                break;
            case "toggle-shapes":
                _state.SetShapesVisible(!_state.ShapesVisible);
                break;
            case "hide-toolbar":
                _state.SetToolbarVisible(false);
                break;
            case "show-toolbar":
                _state.SetToolbarVisible(true);
                break;
            case "toggle-toolbar":
                _state.SetToolbarVisible(!_state.ToolbarVisible);
                break;
            case "hide-ui-capture":
            case "hide-ui-from-capture":
            case "exclude-ui-from-capture":
                _state.SetHideUiFromCapture(true);
                break;
            case "show-ui-capture":
            case "show-ui-in-capture":
            case "include-ui-in-capture":
                _state.SetHideUiFromCapture(false);
                break;
            case "toggle-ui-capture":
            case "toggle-hide-ui-from-capture":
                _state.SetHideUiFromCapture(!_state.HideUiFromCapture);
                break;
            case "shortcuts":
            case "show-shortcuts":
            case "show-key-bindings":
            case "key-bindings":
            case "shortcut-keys":
            case "show-shortcut-keys":
            case "keyboard-shortcuts":
                _overlayController.ShowShortcutKeys();
                break;
            case "snap":
            case "straighten-lines":
            case "snap-to-grid":
            case "line-straightening":
                _state.SetSnapToGrid(true);
                break;
            case "no-snap-to-grid":
            case "no-snap":
            case "do-not-straighten-lines":
            case "disable-line-straightening":
                _state.SetSnapToGrid(false);
                break;
            case "toggle-snap":
            case "toggle-straight-lines":
            case "toggle-snap-to-grid":
            case "toggle-line-straightening":
                _state.SetSnapToGrid(!_state.SnapToGrid);
                break;
            case "copy":
            case "copy-image":
            case "copy-snapshot":
                _overlayController.CopySnapshot();
                break;
            case "copy-crop":
            case "copy-image-crop":
            case "copy-snapshot-crop":
                _overlayController.BeginCopySnapshotCrop();
                break;
            case "save":
            case "save-image":
            case "save-snapshot":
                _overlayController.SaveSnapshot();
                break;
            case "save-crop":
            case "save-image-crop":
            case "save-snapshot-crop":
                _overlayController.BeginSaveSnapshotCrop();
                break;
            case "clickthrough":
            case "click-through":
            case "toggle-click-through":
                _overlayController.ToggleClickThrough();
                break;
            case "delete-selected":
                _overlayController.DeleteSelectedShape();
                break;
            case "clear":
                _state.ClearShapes();
                break;
            // Unknown names fail with the original, unlowered command text and no status.
            default:
                return ZoominatorCommandResult.Failure($"Unknown command '{command}'.");
        }

        return ZoominatorCommandResult.Success(_overlayController.GetStatus());
    }

    /// <summary>
    /// Returns null and sets error to an anonymous object when the display cannot be resolved or
    /// the mode is unsupported. On success, error is null and the response carries a fresh session
    /// id.
    /// </summary>
    public LaunchZoominatorOverlayResponse? LaunchOverlay(LaunchZoominatorOverlayRequest request, out object? error)
    {
        var targetDisplay = ResolveTargetDisplay(request);
        if (targetDisplay is null)
        {
            // Echoes every targeting field from the request alongside the message, so the caller
            // can see what failed to match.
            error = new
            {
                error = "Requested Zoominator target display was not found.",
                targetDisplayDeviceName = request.TargetDisplayDeviceName,
                targetDisplayLeft = request.TargetDisplayLeft,
                targetDisplayTop = request.TargetDisplayTop,
                targetDisplayWidth = request.TargetDisplayWidth,
                targetDisplayHeight = request.TargetDisplayHeight
            };

            return null;
        }

        var target = new Rect(
            targetDisplay.Left,
            targetDisplay.Top,
            targetDisplay.Width,
            targetDisplay.Height);

        // A zero or negative factor falls back to 1.5, and the result is then held to 1.0–8.0: 0
        // gives 1.5, 0.5 gives 1.0 and 12 gives 8.0. Only the two zoom modes use it.
        var zoomFactor = Math.Clamp(request.ZoomFactor <= 0 ? 1.5 : request.ZoomFactor, 1.0, 8.0);

        // Any running overlay is torn down first, so a launch replaces it instead of layering on
        // it. This happens before the mode is checked, so even an unsupported mode ends with the
        // overlay disabled.
        _overlayController.DisableImmediately();

        switch (request.Mode)
        {
            case ZoominatorOverlayMode.Draw:
                _overlayController.Annotate(target);
                break;
            case ZoominatorOverlayMode.LiveDraw:
                _overlayController.EnsureLiveDraw(target);
                break;
            case ZoominatorOverlayMode.Zoom:
                _overlayController.Enable(zoomFactor, target);
                break;
            case ZoominatorOverlayMode.LiveZoom:
                _overlayController.EnsureLiveZoom(target, zoomFactor);
                break;
            default:
                error = new { error = $"Unsupported Zoominator overlay mode '{request.Mode}'." };
                return null;
        }

        // The "N" format gives 32 hex digits with no hyphens. The session is recorded only after
        // the overlay call returned, and under the gate so id, mode and display change together.
        var sessionId = Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture);
        lock (_sessionGate)
        {
            _activeSessionId = sessionId;
            _activeMode = request.Mode;
            _activeTargetDisplay = targetDisplay;
        }

        error = null;
        return new LaunchZoominatorOverlayResponse
        {
            SessionId = sessionId,
            Mode = request.Mode,
            TargetDisplayDeviceName = targetDisplay.DeviceName,
            IsRunning = true
        };
    }

    /// <summary>
    /// Tears down the overlay through the immediate path and forgets the session regardless of what
    /// the status flags report.
    /// </summary>
    public void Stop()
    {
        _overlayController.DisableImmediately();
        ClearActiveSession();
    }

    /// <summary>
    /// IsRunning is always true. Session, mode and display fields are nulled unless some overlay
    /// flag is set, while the drawing settings such as color, width and font size are returned
    /// either way.
    /// </summary>
    public ZoominatorApiStatus GetZoominatorApiStatus()
    {
        // Snapshotting the id before the controller's status is read lets the later compare detect
        // a launch that ran in between.
        string? sessionBeforeStatus;
        lock (_sessionGate)
        {
            sessionBeforeStatus = _activeSessionId;
        }

        var status = _overlayController.GetStatus();
        var hasActiveOverlay = status.Enabled || status.LiveZoom || status.LiveDraw || status.Zoom;
        if (!hasActiveOverlay)
        {
            lock (_sessionGate)
            {
                // A session that a launch stored after the status was read is kept.
                if (_activeSessionId == sessionBeforeStatus)
                {
                    // ClearActiveSession takes the gate again; Monitor locks are re-entrant on one
                    // thread, so this nested acquire does not block.
                    ClearActiveSession();
                }
            }
        }

        string? sessionId;
        ZoominatorOverlayMode? activeMode;
        ZoominatorDisplayDto? activeTargetDisplay;

        // All three fields are read under one lock so they come from the same launch.
        lock (_sessionGate)
        {
            sessionId = _activeSessionId;
            activeMode = _activeMode;
            activeTargetDisplay = _activeTargetDisplay;
        }

        // When no session was recorded, for example for an overlay started through ExecuteCommand,
        // the mode is inferred from the status flags instead.
        activeMode ??= InferActiveMode(status);
        return new ZoominatorApiStatus
        {
            IsRunning = true,
            HasActiveOverlay = hasActiveOverlay,
            SessionId = hasActiveOverlay ? sessionId : null,
            ActiveMode = hasActiveOverlay ? activeMode : null,
            ZoomFactor = status.ZoomFactor,
            ActiveTargetDisplayDeviceName = hasActiveOverlay ? activeTargetDisplay?.DeviceName : null,
            ActiveTargetDisplayName = hasActiveOverlay ? activeTargetDisplay?.DisplayName : null,
            ActiveTarget = hasActiveOverlay ? activeTargetDisplay?.DisplayName : null,
            DrawMode = status.DrawMode.ToString(),
            DrawStyle = status.DrawStyle.ToString(),
            DrawingTool = status.DrawingTool.ToString(),
            DrawColor = status.DrawColor,
            AvailableColors = status.AvailableColors.Select(NormalizeApiColor).ToArray(),
            CustomColors = status.CustomColors.Select(NormalizeApiColor).ToArray(),
            LineWidth = status.LineWidth,
            FontSize = status.FontSize
        };
    }

    public IReadOnlyList<ZoominatorDisplayDto> GetDisplays()
    {
        return Screen.AllScreens
            .Select(ToDisplayDto)
            .ToArray();
    }

    private void ClearActiveSession()
    {
        lock (_sessionGate)
        {
            _activeSessionId = null;
            _activeMode = null;
            _activeTargetDisplay = null;
        }
    }

    /// <summary>
    /// Uses the same four flags as GetZoominatorApiStatus to decide that nothing is active.
    /// </summary>
    private void ClearActiveSessionIfInactive()
    {
        var status = _overlayController.GetStatus();
        if (!status.Enabled && !status.LiveZoom && !status.LiveDraw && !status.Zoom)
        {
            ClearActiveSession();
        }
    }

    /// <summary>
    /// Six-digit hex colors gain an opaque FF alpha, and both hex forms are upper-cased: "#12ab34"
    /// becomes "#FF12AB34" and "#80ff0000" becomes "#80FF0000". Any other text is only trimmed, and
    /// blank input becomes empty.
    /// </summary>
    private static string NormalizeApiColor(string color)
    {
        if (string.IsNullOrWhiteSpace(color))
        {
            return string.Empty;
        }

        var trimmed = color.Trim();
        if (trimmed.Length == 7 && trimmed[0] == '#')
        {
            return ("#FF" + trimmed[1..]).ToUpperInvariant();
        }

        if (trimmed.Length == 9 && trimmed[0] == '#')
        {
            return trimmed.ToUpperInvariant();
        }

        return trimmed;
    }

    /// <summary>
    /// Checks the flags in a fixed priority: LiveZoom, LiveDraw, Zoom, then Enabled as Draw. When
    /// several flags are set the first wins, and with none set there is no mode.
    /// </summary>
    private static ZoominatorOverlayMode? InferActiveMode(ZoominatorStatus status)
    {
        if (status.LiveZoom)
        {
            return ZoominatorOverlayMode.LiveZoom;
        }

        if (status.LiveDraw)
        {
            return ZoominatorOverlayMode.LiveDraw;
        }

        if (status.Zoom)
        {
            return ZoominatorOverlayMode.Zoom;
        }

        return status.Enabled ? ZoominatorOverlayMode.Draw : null;
    }

    /// <summary>
    /// A device name wins when it matches after trimming, ignoring case. If it is blank or matches
    /// nothing, all four bounds must be present and equal a screen's bounds exactly; otherwise the
    /// result is null.
    /// </summary>
    private ZoominatorDisplayDto? ResolveTargetDisplay(LaunchZoominatorOverlayRequest request)
    {
        var displays = GetDisplays();

        if (!string.IsNullOrWhiteSpace(request.TargetDisplayDeviceName))
        {
            var byDeviceName = displays.FirstOrDefault(display =>
                display.DeviceName.Equals(
                    request.TargetDisplayDeviceName.Trim(),
                    StringComparison.OrdinalIgnoreCase));

            if (byDeviceName is not null)
            {
                return byDeviceName;
            }
        }

        if (request.TargetDisplayLeft is null ||
            request.TargetDisplayTop is null ||
            request.TargetDisplayWidth is null ||
            request.TargetDisplayHeight is null)
        {
            return null;
        }

        return displays.FirstOrDefault(display =>
            display.Left == request.TargetDisplayLeft.Value &&
            display.Top == request.TargetDisplayTop.Value &&
            display.Width == request.TargetDisplayWidth.Value &&
            display.Height == request.TargetDisplayHeight.Value);
    }

    /// <summary>
    /// The index comes from Select's indexed overload, so the first screen is "Display 1". A 1920
    /// by 1080 primary screen at index 1 is named "Display 2 - 1920 x 1080 - Primary".
    /// </summary>
    private static ZoominatorDisplayDto ToDisplayDto(Screen screen, int index)
    {
        return new ZoominatorDisplayDto
        {
            DeviceName = screen.DeviceName,
            DisplayName = $"Display {index + 1} - {screen.Bounds.Width} x {screen.Bounds.Height}{(screen.Primary ? " - Primary" : " - Secondary")}",
            Left = screen.Bounds.Left,
            Top = screen.Bounds.Top,
            Width = screen.Bounds.Width,
            Height = screen.Bounds.Height,
            IsPrimary = screen.Primary
        };
    }

    /// <summary>
    /// Matches six color names after trimming and lower-casing; the fallback returns the original
    /// string, not the trimmed one.
    /// </summary>
    private static string NormalizeColor(string color)
    {
        return color.Trim().ToLowerInvariant() switch
        {
            "red" => "#FFFF3B30",
            "green" => "#FF34C759",
            "blue" => "#FF007AFF",
            "orange" => "#FFFF9500",
            "yellow" => "#FFFFD60A",
            "purple" => "#FFAF52DE",
            _ => color
        };
    }

    /// <summary>
    /// Splitting "Ctrl++" on '+' with empty entries removed would leave only "Ctrl", so the two
    /// plus-key combos are mapped whole first. Every other shortcut is split and each part mapped:
    /// "Control+Shift+Up" becomes "Ctrl + Shift + ↑".
    /// </summary>
    private static string ToKeyboardinatorCombo(string shortcut)
    {
        return shortcut switch
        {
            "Ctrl++" => "Ctrl + =",
            "Ctrl+Alt++" => "Ctrl + Alt + =",
            _ => string.Join(
                " + ",
                shortcut.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(ToKeyboardinatorKeyName))
        };
    }

    /// <summary>
    /// Names not in the table, such as "Shift" or "A", pass through unchanged.
    /// </summary>
    private static string ToKeyboardinatorKeyName(string keyName)
    {
        return keyName switch
        {
            "Control" => "Ctrl",
            "Windows" => "Win",
            "Up" => "↑",
            "Down" => "↓",
            "Left" => "←",
            "Right" => "→",
            "Num0" => "Num 0",
            "Num1" => "Num 1",
            "Num2" => "Num 2",
            "Num3" => "Num 3",
            "Num4" => "Num 4",
            "Num5" => "Num 5",
            "Num6" => "Num 6",
            "Num7" => "Num 7",
            "Num8" => "Num 8",
            "Num9" => "Num 9",
            "OemPlus" => "=",
            "OemMinus" => "-",
            "Oem3" => "`",
            "OemQuestion" => "/",
            _ => keyName
        };
    }
}
