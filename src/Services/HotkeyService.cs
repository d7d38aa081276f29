/*
 * Turns configured keyboard shortcuts into overlay actions through two paths that run side by
 * side. One path is global hotkeys registered against the main window, whose WM_HOTKEY messages
 * arrive in WndProc. The other is a desktop-wide low-level keyboard hook that watches the same
 * gestures. Toggle actions from both paths pass through a shared latch, made of a held-key table
 * and a 1500 ms recent-press table, so one physical press runs its handler once even when both
 * paths see it. A second low-level hook turns modified mouse-wheel turns into zoom, text size and
 * line width changes. Start needs the window's handle; state and capture-mode events then keep
 * registrations in step, and Dispose removes hooks, registrations and subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using Zoominator.App.Interop;
using Zoominator.App.Models;
using Zoominator.App.Views;

namespace Zoominator.App.Services;

/// <summary>
/// This service combines RegisterHotKey bindings with low-level keyboard and mouse hooks. All of
/// them stay inactive while ShortcutKeysDialog is open or a settings shortcut box has the keyboard.
/// </summary>
internal sealed class HotkeyService : IDisposable
{
    /// <summary>
    /// Maps each native id passed to RegisterHotKey to the shortcut id used to look up its gesture
    /// in the state. Registration, unregistration and the change snapshot all enumerate this map,
    /// so a new global shortcut needs an entry here, a matching constant and a case in WndProc.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, string> GlobalHotkeyIds = new Dictionary<int, string>
    {
        [ToggleZoomHotkey] = "zoom",
        [DrawHotkey] = "draw",
        [HideShapesHotkey] = "hide-shapes",
        [ZoomInHotkey] = "zoom-in",
        [ZoomOutHotkey] = "zoom-out",
        [LiveDrawHotkey] = "live-draw",
        [LiveZoomHotkey] = "live-zoom",
        [ZoomItLiveZoomHotkey] = "zoomit-live-zoom",
        [ZoomItLiveDrawHotkey] = "zoomit-live-draw",
        [ZoomItZoomHotkey] = "zoomit-zoom",
        [ZoomItDrawHotkey] = "zoomit-draw"
    };

    private readonly MainWindow _window;
    private readonly OverlayController _overlayController;
    private readonly ZoominatorState _state;
    /// <summary>
    /// Shortcut ids whose gesture is currently held down. The gesture is stored so a later key-up
    /// can tell whether it breaks that gesture, and an entry blocks repeat firing until then.
    /// </summary>
    private readonly Dictionary<string, HotkeyGesture> _activeToggleShortcutGestures = [];
    /// <summary>
    /// UTC time of the last accepted press for each shortcut id. Entries older than 1500 ms are
    /// pruned before each latch check, and a remaining entry refuses a further trigger from the
    /// WM_HOTKEY path.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _recentToggleShortcutPresses = [];
    private HwndSource? _source;
    private IntPtr _windowHandle;
    /// <summary>
    /// The hook delegates are held in fields so the garbage collector keeps them alive while the
    /// native hooks still call them.
    /// </summary>
    private NativeMethods.LowLevelKeyboardProc? _keyboardHookProc;
    private NativeMethods.LowLevelMouseProc? _mouseHookProc;
    private IntPtr _keyboardHookHandle;
    private IntPtr _mouseHookHandle;
    /// <summary>
    /// Pipe-joined id=shortcut text of the last registered set; null forces the next
    /// RegisterConfigurableHotkeys call to register again.
    /// </summary>
    private string? _registeredGlobalShortcutSnapshot;

    /// <summary>
    /// Parsed gestures for the four main toggles, starting at their defaults and refreshed from
    /// state on each re-registration; the zoomit variants are not cached and are parsed on every
    /// use through GetShortcutGesture.
    /// </summary>
    private HotkeyGesture _zoomShortcut = HotkeyGesture.ParseOrDefault(null, "Ctrl+Alt+Z");
    private HotkeyGesture _liveZoomShortcut = HotkeyGesture.ParseOrDefault(null, "Ctrl+Alt+Shift+Z");
    private HotkeyGesture _drawShortcut = HotkeyGesture.ParseOrDefault(null, "Ctrl+Alt+D");
    private HotkeyGesture _liveDrawShortcut = HotkeyGesture.ParseOrDefault(null, "Ctrl+Alt+Shift+D");
    /// <summary>
    /// Ids handed to RegisterHotKey and returned in the wParam of WM_HOTKEY.
    /// </summary>
    private const int ToggleZoomHotkey = 100;
    private const int DrawHotkey = 101;
    private const int HideShapesHotkey = 102;
    private const int ZoomInHotkey = 103;
    private const int ZoomOutHotkey = 104;
    private const int LiveDrawHotkey = 106;
    private const int LiveZoomHotkey = 107;
    private const int ZoomItLiveZoomHotkey = 108;
    private const int ZoomItLiveDrawHotkey = 109;
    private const int ZoomItZoomHotkey = 110;
    private const int ZoomItDrawHotkey = 111;
    /// <summary>
    /// Standard Windows virtual-key codes; the generic Shift, Control and Alt codes are used with
    /// GetAsyncKeyState, while key-up events may report either those or the left/right specific
    /// codes.
    /// </summary>
    private const int VkEscape = 27;
    private const int VkUp = 38;
    private const int VkDown = 40;
    private const int VkLeftControl = 162;
    private const int VkRightControl = 163;
    private const int VkLeftShift = 160;
    private const int VkRightShift = 161;
    private const int VkLeftAlt = 164;
    private const int VkRightAlt = 165;
    private const int VkLeftWindows = 91;
    private const int VkRightWindows = 92;
    private const int VkShift = 16;
    private const int VkControl = 17;
    private const int VkAlt = 18;
    /// <summary>
    /// MOD_NOREPEAT: holding the keys down does not send repeated WM_HOTKEY messages.
    /// </summary>
    private const int ModNoRepeat = 0x4000;
    private const int WmHotKey = 0x0312;
    private const int WmKeyDown = 0x0100;
    private const int WmKeyUp = 0x0101;
    private const int WmSysKeyDown = 0x0104;
    private const int WmSysKeyUp = 0x0105;
    private const int WmMouseWheel = 0x020A;
    private const int WhKeyboardLl = 13;
    private const int WhMouseLl = 14;
    /// <summary>
    /// High bit of the GetAsyncKeyState result, set while the key is down.
    /// </summary>
    private const int AsyncKeyDownMask = 0x8000;

    public HotkeyService(MainWindow window, OverlayController overlayController, ZoominatorState state)
    {
        _window = window;
        _overlayController = overlayController;
        _state = state;
    }

    /// <summary>
    /// Every input path checks this and does nothing while it holds.
    /// </summary>
    private static bool IsCapturingShortcut => ShortcutKeysDialog.IsOpen || SettingsWindow.IsCapturingShortcut;

    public void Start()
    {
        // If the window has not been created yet this handle is zero, and
        // RegisterConfigurableHotkeys then registers nothing, though both hooks are still
        // installed below.
        _windowHandle = new WindowInteropHelper(_window).Handle;
        _source = HwndSource.FromHwnd(_windowHandle);
        _source?.AddHook(WndProc);
        // Registers the current gestures once; the subscriptions that follow re-run this whenever
        // state or capture mode changes.
        RegisterConfigurableHotkeys();
        _state.Changed += OnStateChanged;
        ShortcutKeysDialog.OpenStateChanged += OnShortcutKeysDialogOpenStateChanged;
        // Both capture signals share one handler, which rechecks the combined IsCapturingShortcut
        // flag rather than the sender.
        SettingsWindow.CapturingShortcutChanged += OnShortcutKeysDialogOpenStateChanged;
        StartKeyboardFallbackHook();
        StartMouseWheelHook();
    }

    public void Dispose()
    {
        // The static events would otherwise keep this instance reachable and call into it after
        // disposal.
        _state.Changed -= OnStateChanged;
        ShortcutKeysDialog.OpenStateChanged -= OnShortcutKeysDialogOpenStateChanged;
        SettingsWindow.CapturingShortcutChanged -= OnShortcutKeysDialogOpenStateChanged;
        // UnregisterHotKey needs the window handle, so with no handle there is nothing to release.
        if (_windowHandle != IntPtr.Zero)
        {
            UnregisterGlobalHotkeys();
        }

        if (_keyboardHookHandle != IntPtr.Zero)
        {
            NativeMethods.UnhookWindowsHookEx(_keyboardHookHandle);
            _keyboardHookHandle = IntPtr.Zero;
        }

        if (_mouseHookHandle != IntPtr.Zero)
        {
            NativeMethods.UnhookWindowsHookEx(_mouseHookHandle);
            _mouseHookHandle = IntPtr.Zero;
        }

        _source?.RemoveHook(WndProc);
    }

    private void Register(int id, int modifiers, Key key)
    {
        // RegisterHotKey takes a Win32 virtual-key code, so the WPF Key is converted first.
        NativeMethods.RegisterHotKey(_windowHandle, id, modifiers, KeyInterop.VirtualKeyFromKey(key));
    }

    private void Register(int id, HotkeyGesture hotkey)
    {
        // Every gesture-based registration adds MOD_NOREPEAT to the gesture's native modifier
        // flags.
        Register(id, hotkey.NativeModifiers | ModNoRepeat, hotkey.Key);
    }

    private void RegisterConfigurableHotkeys()
    {
        if (_windowHandle == IntPtr.Zero)
        {
            return;
        }

        // Global RegisterHotKey bindings use the same keys as the low-level
        // fallback hook. Once the configuration UI owns keyboard capture,
        // releasing them prevents Windows from eating the target shortcut.
        if (IsCapturingShortcut)
        {
            UnregisterGlobalHotkeys();
            // Clearing the snapshot makes the next call after capture ends register again;
            // clearing the latch tables keeps a press from before capture from blocking the first
            // press afterwards.
            _registeredGlobalShortcutSnapshot = null;
            _activeToggleShortcutGestures.Clear();
            _recentToggleShortcutPresses.Clear();
            return;
        }

        // Builds text such as "zoom=Ctrl+Alt+Z|draw=Ctrl+Alt+D|..." in the map's fixed order; only
        // these ids are included, so changes to other shortcuts or settings leave it equal.
        var snapshot = string.Join(
            "|",
            GlobalHotkeyIds.Values.Select(id => id + "=" + _state.GetKeyboardShortcut(id)));
        // Equal text means the registered set already matches the state, so an unrelated state
        // change returns here without unregistering and registering again.
        if (_registeredGlobalShortcutSnapshot == snapshot)
        {
            return;
        }

        // All ids are released first so a shortcut moved to another gesture does not keep its old
        // binding.
        UnregisterGlobalHotkeys();

        _zoomShortcut = HotkeyGesture.ParseOrDefault(_state.GetKeyboardShortcut("zoom"), "Ctrl+Alt+Z");
        _liveZoomShortcut = HotkeyGesture.ParseOrDefault(_state.GetKeyboardShortcut("live-zoom"), "Ctrl+Alt+Shift+Z");
        _drawShortcut = HotkeyGesture.ParseOrDefault(_state.GetKeyboardShortcut("draw"), "Ctrl+Alt+D");
        _liveDrawShortcut = HotkeyGesture.ParseOrDefault(_state.GetKeyboardShortcut("live-draw"), "Ctrl+Alt+Shift+D");
        // Latches refer to the old gestures, so they are dropped with them.
        _activeToggleShortcutGestures.Clear();
        _recentToggleShortcutPresses.Clear();

        foreach (var (id, shortcutId) in GlobalHotkeyIds)
        {
            // A shortcut that fails to parse gets no global registration, while the hook path
            // still matches the fallback gesture from ParseOrDefault or GetShortcutGesture.
            if (HotkeyGesture.TryParseShortcut(_state.GetKeyboardShortcut(shortcutId), out var hotkey, true))
            {
                Register(id, hotkey);
            }
        }

        _registeredGlobalShortcutSnapshot = snapshot;
    }

    private void UnregisterGlobalHotkeys()
    {
        // Every id in the map is unregistered, whichever subset was registered before.
        foreach (var id in GlobalHotkeyIds.Keys)
        {
            NativeMethods.UnregisterHotKey(_windowHandle, id);
        }
    }

    private void OnStateChanged(object? sender, EventArgs e)
    {
        RegisterConfigurableHotkeys();
    }

    private void OnShortcutKeysDialogOpenStateChanged(object? sender, EventArgs e)
    {
        // Entering capture mode drops registrations and latches as RegisterConfigurableHotkeys
        // does; leaving it re-registers, which always proceeds because the snapshot was cleared.
        if (IsCapturingShortcut)
        {
            if (_windowHandle != IntPtr.Zero)
            {
                UnregisterGlobalHotkeys();
            }

            _registeredGlobalShortcutSnapshot = null;
            _activeToggleShortcutGestures.Clear();
            _recentToggleShortcutPresses.Clear();
            return;
        }

        RegisterConfigurableHotkeys();
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // Other messages are left unhandled so WPF processes them normally.
        if (msg != WmHotKey)
        {
            return IntPtr.Zero;
        }

        // A WM_HOTKEY already queued when capture began is ignored.
        if (IsCapturingShortcut)
        {
            return IntPtr.Zero;
        }

        // Every WM_HOTKEY is marked handled, including ids not listed below.
        handled = true;
        switch (wParam.ToInt32())
        {
            // Toggle actions go through the shared latch, while hide-shapes and zoom in/out act on
            // every message.
            case ToggleZoomHotkey:
                HandleRegisteredToggleHotkey("zoom", _zoomShortcut, HandleZoomHotkey);
                break;
            case ZoomItZoomHotkey:
                // The zoomit variants share handlers with their main counterparts but keep
                // separate latch entries under their own ids.
                HandleRegisteredToggleHotkey("zoomit-zoom", GetShortcutGesture("zoomit-zoom"), HandleZoomHotkey);
                break;
            case DrawHotkey:
                HandleRegisteredToggleHotkey("draw", _drawShortcut, HandleDrawHotkey);
                break;
            case ZoomItDrawHotkey:
                HandleRegisteredToggleHotkey("zoomit-draw", GetShortcutGesture("zoomit-draw"), HandleDrawHotkey);
                break;
            case LiveDrawHotkey:
                HandleRegisteredToggleHotkey("live-draw", _liveDrawShortcut, HandleLiveDrawHotkey);
                break;
            case LiveZoomHotkey:
                HandleRegisteredToggleHotkey("live-zoom", _liveZoomShortcut, HandleLiveZoomHotkey);
                break;
            case ZoomItLiveZoomHotkey:
                HandleRegisteredToggleHotkey("zoomit-live-zoom", GetShortcutGesture("zoomit-live-zoom"), HandleLiveZoomHotkey);
                break;
            case ZoomItLiveDrawHotkey:
                HandleRegisteredToggleHotkey("zoomit-live-draw", GetShortcutGesture("zoomit-live-draw"), HandleLiveDrawHotkey);
                break;
            case HideShapesHotkey:
                _state.SetShapesVisible(!_state.ShapesVisible);
                break;
            case ZoomInHotkey:
                _overlayController.ZoomIn();
                break;
            case ZoomOutHotkey:
                _overlayController.ZoomOut();
                break;
        }

        return IntPtr.Zero;
    }

    private void StartKeyboardFallbackHook()
    {
        // Thread id 0 makes this hook desktop-wide, so it sees key events aimed at any
        // application.
        _keyboardHookProc = KeyboardHookCallback;
        _keyboardHookHandle = NativeMethods.SetWindowsHookEx(
            WhKeyboardLl,
            _keyboardHookProc,
            IntPtr.Zero,
            0);
    }

    private void StartMouseWheelHook()
    {
        _mouseHookProc = MouseHookCallback;
        _mouseHookHandle = NativeMethods.SetWindowsHookEx(
            WhMouseLl,
            _mouseHookProc,
            IntPtr.Zero,
            0);
    }

    private IntPtr KeyboardHookCallback(int nCode, IntPtr wParam, IntPtr lParam)
    {
        // During capture every event passes through untouched, so the capture UI receives the
        // keys.
        if (IsCapturingShortcut)
        {
            return NativeMethods.CallNextHookEx(_keyboardHookHandle, nCode, wParam, lParam);
        }

        // A negative nCode means the event must be passed on without processing.
        if (nCode >= 0)
        {
            var message = wParam.ToInt32();
            // The first field of the low-level keyboard structure is the virtual-key code.
            var virtualKey = Marshal.ReadInt32(lParam);
            if (message == WmKeyUp || message == WmSysKeyUp)
            {
                // Key-up only releases latches and is never swallowed.
                ReleaseToggleShortcutLatches(virtualKey);
            }
            else if (message == WmKeyDown || message == WmSysKeyDown)
            {
                // Returning 1 swallows the key so no other application or registered hotkey sees
                // it, and Escape is checked first. A toggle match is not swallowed; any WM_HOTKEY
                // for that same press then finds the latch already set.
                if (TryHandleEscapeKeyPress(virtualKey))
                {
                    return new IntPtr(1);
                }

                if (TryHandleShortcutOverviewKeyPress(virtualKey))
                {
                    return new IntPtr(1);
                }

                if (TryHandleLineWidthKeyPress(virtualKey))
                {
                    return new IntPtr(1);
                }

                TryHandleToggleShortcutPress(virtualKey);
            }
        }

        return NativeMethods.CallNextHookEx(_keyboardHookHandle, nCode, wParam, lParam);
    }

    private IntPtr MouseHookCallback(int nCode, IntPtr wParam, IntPtr lParam)
    {
        // During capture every wheel event passes through untouched.
        if (IsCapturingShortcut)
        {
            return NativeMethods.CallNextHookEx(_mouseHookHandle, nCode, wParam, lParam);
        }

        // Only wheel messages while the overlay is enabled are examined; everything else passes
        // on.
        if (nCode >= 0 && wParam.ToInt32() == WmMouseWheel && _state.Enabled)
        {
            if (IsKeyDown(VkControl) || IsKeyDown(VkAlt) || IsKeyDown(VkShift))
            {
                // The wheel delta is the signed high word of the mouse data: 0x00780000 gives +120
                // (wheel away from the user), 0xFF880000 gives -120.
                var info = Marshal.PtrToStructure<NativeMethods.MouseHookStruct>(lParam);
                var delta = unchecked((short)((info.MouseData >> 16) & 0xFFFF));
                // Control takes precedence, so Ctrl+Shift+wheel zooms and does not change text
                // size.
                if (IsKeyDown(VkControl) && delta > 0)
                {
                    _overlayController.ZoomIn();
                }
                else if (IsKeyDown(VkControl) && delta < 0)
                {
                    _overlayController.ZoomOut();
                }
                else if (IsKeyDown(VkShift))
                {
                    // Shift+wheel steps text size by 2 and swallows the wheel only when
                    // AdjustTextSize reports true; otherwise the scroll reaches the window under
                    // the cursor.
                    if (delta > 0 && _overlayController.AdjustTextSize(2))
                    {
                        return new IntPtr(1);
                    }

                    if (delta < 0 && _overlayController.AdjustTextSize(-2))
                    {
                        return new IntPtr(1);
                    }
                }
                else if (IsKeyDown(VkAlt) && IsDrawingLineWidthMode())
                {
                    if (delta > 0)
                    {
                        _state.AdjustLineWidth(1);
                    }
                    else if (delta < 0)
                    {
                        _state.AdjustLineWidth(-1);
                    }

                    if (delta != 0)
                    {
                        return new IntPtr(1);
                    }
                }

                // Any Ctrl+wheel with a nonzero delta is swallowed after zooming, so the
                // application under the cursor does not receive it.
                if (IsKeyDown(VkControl) && delta != 0)
                {
                    return new IntPtr(1);
                }
            }
        }

        return NativeMethods.CallNextHookEx(_mouseHookHandle, nCode, wParam, lParam);
    }

    private void HandleZoomHotkey()
    {
        _overlayController.Toggle();
    }

    private void HandleDrawHotkey()
    {
        _overlayController.ToggleDrawMode();
    }

    private void HandleLiveDrawHotkey()
    {
        _overlayController.ToggleLiveDraw();
    }

    private void HandleLiveZoomHotkey()
    {
        _overlayController.ToggleLiveZoom();
    }

    /// <summary>
    /// Used by the WM_HOTKEY path: the handler runs only if neither the held latch nor a
    /// recent-press entry for this id is set.
    /// </summary>
    private void HandleRegisteredToggleHotkey(string shortcutId, HotkeyGesture hotkey, Action handler)
    {
        if (!TryLatchToggleShortcutPress(shortcutId, hotkey))
        {
            return;
        }

        handler();
    }

    /// <summary>
    /// Stops at the first match; since matching needs exact modifiers, order matters only when two
    /// ids share a gesture, and then the earlier id here fires.
    /// </summary>
    private bool TryHandleToggleShortcutPress(int virtualKey)
    {
        if (TryHandleLatchedToggleShortcut("live-draw", virtualKey, _liveDrawShortcut, HandleLiveDrawHotkey))
        {
            return true;
        }

        if (TryHandleLatchedToggleShortcut("live-zoom", virtualKey, _liveZoomShortcut, HandleLiveZoomHotkey))
        {
            return true;
        }

        if (TryHandleLatchedToggleShortcut("draw", virtualKey, _drawShortcut, HandleDrawHotkey))
        {
            return true;
        }

        if (TryHandleLatchedToggleShortcut("zoomit-draw", virtualKey, GetShortcutGesture("zoomit-draw"), HandleDrawHotkey))
        {
            return true;
        }

        if (TryHandleLatchedToggleShortcut("zoom", virtualKey, _zoomShortcut, HandleZoomHotkey))
        {
            return true;
        }

        if (TryHandleLatchedToggleShortcut("zoomit-live-draw", virtualKey, GetShortcutGesture("zoomit-live-draw"), HandleLiveDrawHotkey))
        {
            return true;
        }

        if (TryHandleLatchedToggleShortcut("zoomit-live-zoom", virtualKey, GetShortcutGesture("zoomit-live-zoom"), HandleLiveZoomHotkey))
        {
            return true;
        }

        return TryHandleLatchedToggleShortcut("zoomit-zoom", virtualKey, GetShortcutGesture("zoomit-zoom"), HandleZoomHotkey);
    }

    private bool TryHandleLineWidthKeyPress(int virtualKey)
    {
        // Only Control is checked, so Ctrl+Shift+Up also counts; Up steps line width by +1 and
        // Down by -1.
        if (!IsDrawingLineWidthMode() || !IsKeyDown(VkControl))
        {
            return false;
        }

        if (virtualKey == VkUp)
        {
            _state.AdjustLineWidth(1);
            return true;
        }

        if (virtualKey == VkDown)
        {
            _state.AdjustLineWidth(-1);
            return true;
        }

        return false;
    }

    private bool TryHandleEscapeKeyPress(int virtualKey)
    {
        // Only a bare Escape counts: with Shift, Ctrl or Alt down, or while disabled, it passes
        // through.
        if (virtualKey != VkEscape || !_state.Enabled || GetCurrentModifiers() != ModifierKeys.None)
        {
            return false;
        }

        _overlayController.HandleEscapeShortcut();
        return true;
    }

    private bool TryHandleShortcutOverviewKeyPress(int virtualKey)
    {
        // The overview gesture is read from state on every key-down, since it is not in the
        // registered set.
        if (!_state.Enabled || !MatchesShortcut(virtualKey, "overview"))
        {
            return false;
        }

        // Keep the dialog on a normal dispatcher turn rather than
        // running it inside the low-level hook callback. The controller queues it so, with the
        // overlay as its owner, which gets the keyboard back when the dialog closes.
        _overlayController.ShowShortcutKeys();
        return true;
    }

    private bool MatchesShortcut(int virtualKey, string shortcutId)
    {
        // A shortcut that fails to parse never matches.
        return HotkeyGesture.TryParseShortcut(_state.GetKeyboardShortcut(shortcutId), out var gesture) &&
               MatchesHotkey(virtualKey, gesture);
    }

    private HotkeyGesture GetShortcutGesture(string shortcutId)
    {
        // Falls back to the catalog default for this id, and to Ctrl+Alt+Z if that also fails to
        // parse.
        if (!HotkeyGesture.TryParseShortcut(_state.GetKeyboardShortcut(shortcutId), out var gesture))
        {
            return HotkeyGesture.ParseOrDefault(
                KeyboardShortcutCatalog.DefaultShortcuts[shortcutId],
                "Ctrl+Alt+Z");
        }

        return gesture;
    }

    private bool IsDrawingLineWidthMode()
    {
        // Requires the overlay to be enabled, not in click-through, and one of these drawing tools
        // to be selected.
        return _state.Enabled &&
               !_state.ClickThrough &&
               _state.DrawMode is
                   DrawMode.Pen or
                   DrawMode.Line or
                   DrawMode.Arrow or
                   DrawMode.Rectangle or
                   DrawMode.Ellipse or
                   DrawMode.Eraser or
                   DrawMode.Blur or
                   DrawMode.Highlight or
                   DrawMode.FillRectangle or
                   DrawMode.FillEllipse;
    }

    private bool TryHandleLatchedToggleShortcut(
        string shortcutId,
        int virtualKey,
        HotkeyGesture hotkey,
        Action handler)
    {
        // A non-matching key returns false so the caller tries the next shortcut.
        if (!MatchesHotkey(virtualKey, hotkey))
        {
            return false;
        }

        // On the hook path a press that is not held is a fresh press, so its recent entry is
        // dropped. Example: toggle at t=0, release, press again at t=500 ms; the entry is removed
        // and the handler runs again instead of being refused.
        if (!_activeToggleShortcutGestures.ContainsKey(shortcutId))
        {
            _recentToggleShortcutPresses.Remove(shortcutId);
        }

        if (!TryLatchToggleShortcutPress(shortcutId, hotkey))
        {
            // A held or recent press still counts as matched, so later shortcuts in the chain are
            // not tried for it.
            return true;
        }

        handler();
        return true;
    }

    private bool TryLatchToggleShortcutPress(string shortcutId, HotkeyGesture hotkey)
    {
        // Refuses while the gesture is still held: if the hook accepts Ctrl+Alt+Z and a WM_HOTKEY
        // for that press arrives while Z is down, it is refused here.
        if (_activeToggleShortcutGestures.ContainsKey(shortcutId))
        {
            return false;
        }

        // Pruning first lets an entry older than 1500 ms stop blocking.
        PruneRecentToggleShortcutPresses();
        if (_recentToggleShortcutPresses.ContainsKey(shortcutId))
        {
            return false;
        }

        // The held record is cleared on key-up; the time record by pruning or by the hook path.
        _activeToggleShortcutGestures[shortcutId] = hotkey;
        _recentToggleShortcutPresses[shortcutId] = DateTimeOffset.UtcNow;
        return true;
    }

    private void ReleaseToggleShortcutLatches(int virtualKey)
    {
        // ToList copies the matching ids so they can be removed without changing the dictionary
        // during enumeration.
        foreach (var shortcutId in _activeToggleShortcutGestures
                     .Where(shortcut => ReleasedKeyBreaksGesture(virtualKey, shortcut.Value))
                     .Select(shortcut => shortcut.Key)
                     .ToList())
        {
            _activeToggleShortcutGestures.Remove(shortcutId);
        }
    }

    private void PruneRecentToggleShortcutPresses()
    {
        // Entries strictly older than 1500 ms are removed; one exactly at the cutoff stays.
        var cutoff = DateTimeOffset.UtcNow - TimeSpan.FromMilliseconds(1500);
        foreach (var shortcutId in _recentToggleShortcutPresses
                     .Where(shortcut => shortcut.Value < cutoff)
                     .Select(shortcut => shortcut.Key)
                     .ToList())
        {
            _recentToggleShortcutPresses.Remove(shortcutId);
        }
    }

    private static bool IsKeyDown(int virtualKey)
    {
        // Reads the key's state at call time, not at the time the hooked event was generated.
        return (NativeMethods.GetAsyncKeyState(virtualKey) & AsyncKeyDownMask) != 0;
    }

    private static bool MatchesHotkey(int virtualKey, HotkeyGesture hotkey)
    {
        // Modifiers must be equal, not a superset: with Ctrl+Alt+Shift held, Z does not match a
        // Ctrl+Alt+Z gesture.
        return virtualKey == KeyInterop.VirtualKeyFromKey(hotkey.Key) && GetCurrentModifiers() == hotkey.Modifiers;
    }

    private static bool ReleasedKeyBreaksGesture(int virtualKey, HotkeyGesture hotkey)
    {
        // Releasing the main key or any of the gesture's modifiers ends the hold. For Ctrl+Alt+Z,
        // releasing Z, either Ctrl or either Alt clears it; releasing Shift does not.
        return virtualKey == KeyInterop.VirtualKeyFromKey(hotkey.Key) ||
               IsModifierRelease(virtualKey, hotkey.Modifiers);
    }

    private static bool IsModifierRelease(int virtualKey, ModifierKeys modifiers)
    {
        // Accepts generic and left/right codes since a key-up may report either; the Windows key
        // has only its left and right codes here.
        return (modifiers.HasFlag(ModifierKeys.Control) &&
                (virtualKey == VkControl ||
                 virtualKey == VkLeftControl ||
                 virtualKey == VkRightControl)) ||
               (modifiers.HasFlag(ModifierKeys.Alt) &&
                (virtualKey == VkAlt ||
                 virtualKey == VkLeftAlt ||
                 virtualKey == VkRightAlt)) ||
               (modifiers.HasFlag(ModifierKeys.Shift) &&
                (virtualKey == VkShift ||
                 virtualKey == VkLeftShift ||
                 virtualKey == VkRightShift)) ||
               (modifiers.HasFlag(ModifierKeys.Windows) &&
                (virtualKey == VkLeftWindows || virtualKey == VkRightWindows));
    }

    private static ModifierKeys GetCurrentModifiers()
    {
        // Reports Control, Alt and Shift only, read from the live key state.
        var modifiers = ModifierKeys.None;
        if (IsKeyDown(VkControl))
        {
            modifiers |= ModifierKeys.Control;
        }

        if (IsKeyDown(VkAlt))
        {
            modifiers |= ModifierKeys.Alt;
        }

        if (IsKeyDown(VkShift))
        {
            modifiers |= ModifierKeys.Shift;
        }

        return modifiers;
    }
}
