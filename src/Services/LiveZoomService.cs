/*
 * Start acquires the magnifier step by step: MagInitialize, the host window class, a hidden host
 * popup with its magnifier child, the scale transform and the exclusion list. If any step fails,
 * Start calls Stop and returns false. Each resource has its own flag or handle, so Stop releases
 * only what was taken and can run any number of times. While running, the timer's Update moves the
 * source rect under the cursor and toggles the system cursor. Window lists handed over before
 * Start are cleared by the Stop that Start begins with, so they must be set after Start returns.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using Zoominator.App.Interop;
using Zoominator.App.Models;
using Forms = System.Windows.Forms;

namespace Zoominator.App.Services;

/// <summary>
/// Magnifies the live desktop of one monitor with the Windows Magnification API. A click-through
/// topmost window covers the monitor and holds the magnifier control; a timer moves the
/// magnified area with the cursor. Coordinates are physical screen pixels.
/// </summary>
internal sealed class LiveZoomService : IDisposable
{
    /// <summary>
    /// Registered for each session and unregistered in Stop, so a second registration never meets a
    /// leftover class.
    /// </summary>
    private const string HostClassName = "ZoominatorLiveZoomHost";
    private const string MagnifierClassName = "Magnifier";
    private const int WsExTopmost = 0x00000008;
    private const int WsExLayered = 0x00080000;
    private const uint WsPopup = 0x80000000;
    private const uint WsChild = 0x40000000;
    private const uint WsVisible = 0x10000000;
    /// <summary>
    /// MS_SHOWMAGNIFIEDCURSOR on the magnifier control's style; SetClickThroughCursorVisible
    /// switches it.
    /// </summary>
    private const int MsShowMagnifiedCursor = 0x0001;
    /// <summary>
    /// MW_FILTERMODE_EXCLUDE: the windows in the filter list are left out of the magnified picture.
    /// </summary>
    private const int MwFilterModeExclude = 0;
    private const int GwlStyle = -16;
    private const uint LwaAlpha = 0x00000002;
    private const int SwShowNoActivate = 4;

    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Held in a field for the service's lifetime so the delegate whose pointer the window class
    /// keeps cannot be collected; the host just uses the default window procedure.
    /// </summary>
    private readonly NativeMethods.WndProc _hostWindowProc = NativeMethods.DefWindowProc;
    private IntPtr _instance;
    /// <summary>
    /// These two flags, like the handles, record what Stop has to release.
    /// </summary>
    private bool _classRegistered;
    private bool _magnificationInitialized;
    private IntPtr _hostHandle;
    private IntPtr _magnifierHandle;
    /// <summary>
    /// Read on every tick by MoveSource to place the source rect on this monitor.
    /// </summary>
    private Rect _monitorBounds;
    private IReadOnlyList<IntPtr> _excludedWindows = [];
    private IReadOnlyList<IntPtr> _interactiveWindows = [];
    /// <summary>
    /// True while MagShowSystemCursor(false) is in effect; Stop uses it to bring the cursor back.
    /// </summary>
    private bool _systemCursorHidden;

    public LiveZoomService(Dispatcher dispatcher)
    {
        // About 60 updates a second; the magnifier shows new desktop content only when it is
        // invalidated.
        _timer = new DispatcherTimer(DispatcherPriority.Normal, dispatcher) { Interval = TimeSpan.FromMilliseconds(16) };
        _timer.Tick += (_, _) => Update();
    }

    /// <summary>
    /// Raised with the source rect actually shown and the zoom, only when the rect changes.
    /// </summary>
    public event Action<Rect, double>? SourceRectChanged;

    public bool IsRunning { get; private set; }

    /// <summary>
    /// Empty whenever no session runs.
    /// </summary>
    public Rect CurrentSourceRect { get; private set; } = Rect.Empty;

    public double CurrentZoomFactor { get; private set; } = 1;

    public bool Start(Rect monitorBounds, Point screenPoint, double zoomFactor)
    {
        // A second Start replaces the running session instead of creating a second host window.
        Stop();
        try
        {
            _magnificationInitialized = NativeMethods.MagInitialize();
        }
        catch (DllNotFoundException)
        {
            // Systems without Magnification.dll cannot magnify.
            return false;
        }

        if (!_magnificationInitialized || !CreateWindows(monitorBounds))
        {
            Stop();
            return false;
        }

        // Set before the first MoveSource, which places the source rect within these bounds.
        _monitorBounds = monitorBounds;
        CurrentZoomFactor = ZoomMath.NormalizeZoom(zoomFactor);
        IsRunning = true;
        if (!ApplyTransform())
        {
            Stop();
            return false;
        }

        // Filter list and source are set before the host is shown, so it never shows an unset
        // source.
        ApplyFilterList();
        MoveSource(screenPoint);
        NativeMethods.ShowWindow(_hostHandle, SwShowNoActivate);
        UpdateSystemCursor(screenPoint);
        _timer.Start();
        return true;
    }

    /// <summary>
    /// An unchanged zoom returns early; otherwise Update runs at once so the source rect, and
    /// SourceRectChanged, follow the new zoom without waiting for the next tick.
    /// </summary>
    public void UpdateZoom(double zoomFactor)
    {
        var normalized = ZoomMath.NormalizeZoom(zoomFactor);
        if (!IsRunning || normalized == CurrentZoomFactor)
        {
            return;
        }

        CurrentZoomFactor = normalized;
        ApplyTransform();
        Update();
    }

    /// <summary>
    /// The setting is not stored: each new session creates a new magnifier control, which needs it
    /// set again.
    /// </summary>
    public void SetSmoothImage(bool smoothImage)
    {
        if (!IsRunning)
        {
            return;
        }

        try
        {
            NativeMethods.MagSetLensUseBitmapSmoothing(_magnifierHandle, smoothImage);
        }
        catch (EntryPointNotFoundException)
        {
            // Windows before 10 has no smoothing for the magnifier control.
        }
    }

    /// <summary>
    /// Stored for later re-application, but Stop clears it, so it lasts one session.
    /// </summary>
    public void SetExcludedWindows(IReadOnlyList<IntPtr> handles)
    {
        _excludedWindows = handles;
        if (IsRunning)
        {
            ApplyFilterList();
        }
    }

    public void SetInteractiveCursorWindows(IReadOnlyList<IntPtr> handles)
    {
        _interactiveWindows = handles;
        if (IsRunning)
        {
            UpdateSystemCursor(CursorPosition());
        }
    }

    /// <summary>
    /// Works on the style bit directly and is not remembered; a new session's control starts
    /// without the bit.
    /// </summary>
    public void SetClickThroughCursorVisible(bool visible)
    {
        if (!IsRunning)
        {
            return;
        }

        var style = NativeMethods.GetWindowLong(_magnifierHandle, GwlStyle);
        NativeMethods.SetWindowLong(_magnifierHandle, GwlStyle, visible ? style | MsShowMagnifiedCursor : style & ~MsShowMagnifiedCursor);
        NativeMethods.InvalidateRect(_magnifierHandle, IntPtr.Zero, true);
    }

    public void Stop()
    {
        // Stopped first so no later tick touches the handles destroyed below.
        _timer.Stop();
        IsRunning = false;
        CurrentSourceRect = Rect.Empty;
        if (_systemCursorHidden)
        {
            NativeMethods.MagShowSystemCursor(true);
            _systemCursorHidden = false;
        }

        // The magnifier control is a child of the host and goes with it.
        if (_hostHandle != IntPtr.Zero)
        {
            NativeMethods.DestroyWindow(_hostHandle);
            _hostHandle = IntPtr.Zero;
            _magnifierHandle = IntPtr.Zero;
        }

        // Unregistered only after the host is destroyed, because a class cannot be unregistered
        // while a window of it exists.
        if (_classRegistered)
        {
            NativeMethods.UnregisterClass(HostClassName, _instance);
            _classRegistered = false;
        }

        if (_magnificationInitialized)
        {
            NativeMethods.MagUninitialize();
            _magnificationInitialized = false;
        }

        // The overlay hands over its windows again for each session.
        _excludedWindows = [];
        _interactiveWindows = [];
    }

    public void Dispose()
    {
        Stop();
    }

    private static Point CursorPosition()
    {
        var position = Forms.Cursor.Position;
        return new Point(position.X, position.Y);
    }

    private bool CreateWindows(Rect monitorBounds)
    {
        // The executable's own module, used both to register and to unregister the class.
        _instance = NativeMethods.GetModuleHandle(null);
        var windowClass = new NativeMethods.WindowClassEx
        {
            Size = Marshal.SizeOf<NativeMethods.WindowClassEx>(),
            WindowProcedure = _hostWindowProc,
            Instance = _instance,
            ClassName = HostClassName,
        };
        // RegisterClassEx returns the class atom, zero on failure.
        _classRegistered = NativeMethods.RegisterClassEx(ref windowClass) != 0;
        if (!_classRegistered)
        {
            return false;
        }

        var left = (int)monitorBounds.Left;
        var top = (int)monitorBounds.Top;
        var width = (int)monitorBounds.Width;
        var height = (int)monitorBounds.Height;
        // Created without WS_VISIBLE, so it stays hidden until Start shows it; transparent,
        // tool-window and no-activate keep it out of mouse, taskbar and focus.
        _hostHandle = NativeMethods.CreateWindowEx(
            WsExTopmost | WsExLayered | NativeMethods.WsExTransparent | NativeMethods.WsExToolWindow | NativeMethods.WsExNoActivate,
            HostClassName,
            null,
            WsPopup,
            left,
            top,
            width,
            height,
            IntPtr.Zero,
            IntPtr.Zero,
            _instance,
            IntPtr.Zero);
        if (_hostHandle == IntPtr.Zero)
        {
            return false;
        }

        // A layered window shows nothing until its attributes are set; 255 makes it opaque.
        NativeMethods.SetLayeredWindowAttributes(_hostHandle, 0, 255, LwaAlpha);
        // The child fills the host at 0,0 with the monitor's size, so the magnified picture covers
        // the whole monitor.
        _magnifierHandle = NativeMethods.CreateWindowEx(0, MagnifierClassName, null, WsChild | WsVisible, 0, 0, width, height, _hostHandle, IntPtr.Zero, _instance, IntPtr.Zero);
        return _magnifierHandle != IntPtr.Zero;
    }

    /// <summary>
    /// A row-major 3x3 matrix scaling both axes; for zoom 2 it is [2,0,0, 0,2,0, 0,0,1]. No
    /// translation: the source rect picks the area.
    /// </summary>
    private bool ApplyTransform()
    {
        var zoom = (float)CurrentZoomFactor;
        var transform = new NativeMethods.MagTransform { Values = [zoom, 0, 0, 0, zoom, 0, 0, 0, 1] };
        return NativeMethods.MagSetWindowTransform(_magnifierHandle, ref transform);
    }

    private void ApplyFilterList()
    {
        // The host covers the magnified monitor, so it is excluded along with the overlay's
        // windows; otherwise the magnifier would show its own output.
        var handles = _excludedWindows.Prepend(_hostHandle).ToArray();
        // The host handle is always first, so the list is never empty.
        NativeMethods.MagSetWindowFilterList(_magnifierHandle, MwFilterModeExclude, handles.Length, handles);
    }

    /// <summary>
    /// Each timer tick ends up here.
    /// </summary>
    private void Update()
    {
        var cursor = CursorPosition();
        MoveSource(cursor);
        UpdateSystemCursor(cursor);
    }

    private void MoveSource(Point cursor)
    {
        var sourceRect = ZoomMath.CreateSourceRect(_monitorBounds, cursor, CurrentZoomFactor);
        // The magnifier takes whole pixels. Rounding the corner down keeps the rect on the
        // monitor, and the rect reported is the one shown, so annotations stay aligned with it.
        sourceRect = new Rect(Math.Floor(sourceRect.Left), Math.Floor(sourceRect.Top), sourceRect.Width, sourceRect.Height);
        // Right and bottom are rounded up so the whole rect is covered: left 100.6 becomes 100,
        // and a width of 960.5 gives right 1060.5, sent as 1061.
        var nativeRect = new NativeMethods.NativeRect
        {
            Left = (int)sourceRect.Left,
            Top = (int)sourceRect.Top,
            Right = (int)Math.Ceiling(sourceRect.Right),
            Bottom = (int)Math.Ceiling(sourceRect.Bottom),
        };
        NativeMethods.MagSetWindowSource(_magnifierHandle, nativeRect);
        // Invalidated even when the rect is unchanged, because the desktop beneath keeps changing.
        NativeMethods.InvalidateRect(_magnifierHandle, IntPtr.Zero, true);
        // Subscribers hear only of real moves, not of every tick.
        if (sourceRect == CurrentSourceRect)
        {
            return;
        }

        CurrentSourceRect = sourceRect;
        SourceRectChanged?.Invoke(sourceRect, CurrentZoomFactor);
    }

    private void UpdateSystemCursor(Point cursor)
    {
        // The real cursor does not match the magnified picture, so it shows only over the
        // overlay's interactive windows, which are not magnified.
        var hide = !_interactiveWindows.Any(handle => ContainsPoint(handle, cursor));
        // Only a change is passed on, so each hide is matched by one show.
        if (hide == _systemCursorHidden)
        {
            return;
        }

        NativeMethods.MagShowSystemCursor(!hide);
        _systemCursorHidden = hide;
    }

    /// <summary>
    /// Hidden windows never count; right and bottom edges are exclusive, as in a Win32 RECT.
    /// </summary>
    private static bool ContainsPoint(IntPtr handle, Point point) =>
        NativeMethods.IsWindowVisible(handle)
        && NativeMethods.GetWindowRect(handle, out var rect)
        && point.X >= rect.Left && point.X < rect.Right && point.Y >= rect.Top && point.Y < rect.Bottom;
}
