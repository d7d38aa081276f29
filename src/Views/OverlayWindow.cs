using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Zoominator.App.Interop;
using Zoominator.App.Models;
using Zoominator.App.Services;
using Forms = System.Windows.Forms;

namespace Zoominator.App.Views;

/// <summary>
/// The one overlay window OverlayController drives: a frozen capture, live draw, or the annotations
/// over live zoom, always covering one monitor. Everything inside is laid out in monitor pixels;
/// shapes stay in monitor-local image pixels, which the content transform maps onto the view.
/// </summary>
internal sealed partial class OverlayWindow : Window
{
    private const double ZoomAnimationSeconds = 0.25;

    /// <summary>
    /// A layered window lets clicks through wherever its pixels are fully transparent, so live draw
    /// keeps one unit of alpha to receive the mouse.
    /// </summary>
    private static readonly Brush HitTestableBackground = CreateFrozenBrush(Color.FromArgb(1, 0, 0, 0));

    private readonly ZoominatorState _state;
    private readonly Grid _root = new() { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
    // The view holds what a snapshot shows: board or image, and the annotations.
    private readonly Canvas _viewCanvas = new() { ClipToBounds = true };
    private readonly Canvas _contentCanvas = new();
    private readonly MatrixTransform _contentTransform = new();
    private readonly System.Windows.Shapes.Rectangle _boardElement = new();
    private readonly Image _imageElement = new() { Stretch = Stretch.Fill };
    private readonly Canvas _shapesCanvas = new();
    private readonly Canvas _selectionCanvas = new();
    private readonly Canvas _previewCanvas = new();
    private readonly Canvas _laserCanvas = new();
    private readonly Canvas _cropCanvas = new() { IsHitTestVisible = false };
    private readonly OverlayToolbar _toolbar;
    private OverlayRole _role;
    private Rect _monitorBounds;
    private BitmapSource? _image;
    private DrawMode? _board;
    private double _viewZoom = 1;
    private double _targetZoom = 1;
    private Point _zoomAnchor;
    private EventHandler? _zoomAnimation;
    private Action? _telescopeCompleted;
    private DrawMode? _drawStyle;
    private DrawMode? _drawingTool;
    private bool _windowClickThrough;
    private bool _closed;

    public OverlayWindow(ZoominatorState state)
    {
        _state = state;
        Title = "Zoominator";
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        // One window object serves every role, and live draw needs transparency, which can only be
        // chosen before the window first shows.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;

        _contentCanvas.RenderTransform = _contentTransform;
        _contentCanvas.Children.Add(_imageElement);
        _contentCanvas.Children.Add(_shapesCanvas);
        _contentCanvas.Children.Add(_selectionCanvas);
        _contentCanvas.Children.Add(_previewCanvas);
        _contentCanvas.Children.Add(_laserCanvas);
        _viewCanvas.Children.Add(_boardElement);
        _viewCanvas.Children.Add(_contentCanvas);
        _root.Children.Add(_viewCanvas);
        _root.Children.Add(_cropCanvas);
        Content = _root;

        _toolbar = new OverlayToolbar(this);
        _viewCanvas.MouseLeftButtonDown += OnViewMouseLeftButtonDown;
        _viewCanvas.MouseMove += OnViewMouseMove;
        _viewCanvas.MouseLeftButtonUp += OnViewMouseLeftButtonUp;
        _viewCanvas.MouseWheel += OnViewMouseWheel;
        PreviewKeyDown += OnOverlayPreviewKeyDown;
        SourceInitialized += (_, _) =>
        {
            // Kept out of Alt+Tab like the other tool windows of the tray program.
            var handle = new WindowInteropHelper(this).Handle;
            NativeMethods.SetWindowLong(handle, NativeMethods.GwlExStyle, NativeMethods.GetWindowLong(handle, NativeMethods.GwlExStyle) | NativeMethods.WsExToolWindow);
        };
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible)
            {
                // Show may move the window to where WPF thinks it belongs; the monitor wins.
                PlaceOnMonitor();
            }

            UpdateToolbar();
        };
    }

    public event EventHandler? SessionEnded;

    public event EventHandler? ClickThroughRequested;

    public event EventHandler? ToggleClickThroughRequested;

    public event EventHandler? LiveZoomExitRequested;

    private enum OverlayRole
    {
        None,
        Capture,
        LiveDraw,
        LiveZoomToolbar
    }

    public bool IsLiveDraw => _role == OverlayRole.LiveDraw;

    public bool IsLiveZoomToolbar => _role == OverlayRole.LiveZoomToolbar;

    /// <summary>
    /// The toolbar's own choice, or null when it has none and the draw mode speaks for itself.
    /// </summary>
    public DrawMode? CurrentDrawStyle => _role == OverlayRole.None ? null : _drawStyle;

    public DrawMode? CurrentDrawingTool => _role == OverlayRole.None ? null : _drawingTool;

    public void LoadCapture(ScreenCapture capture, Point screenPoint, bool clearAnnotations)
    {
        // A capture taken while this frozen view covers the same monitor shows the view itself,
        // annotations included, so the frozen image stays.
        var image = _role == OverlayRole.Capture && _monitorBounds == capture.Bounds && !clearAnnotations && IsVisible
            ? _image
            : capture.Image;
        EnterRole(OverlayRole.Capture, capture.Bounds, clearAnnotations);
        _image = image;
        _imageElement.Source = _image;
        var zoom = _state.ZoomFactor;
        // A new zoomed session follows the mouse until a click starts drawing.
        if (clearAnnotations && zoom > 1)
        {
            _state.SetDrawMode(DrawMode.Off);
        }

        _zoomAnchor = screenPoint;
        // Only a new session zooms in from 1x; a switch from live zoom keeps the zoom it had.
        var animate = clearAnnotations && _state.AnimateZoom && zoom > 1;
        _viewZoom = animate ? 1 : zoom;
        _targetZoom = zoom;
        ApplyViewTransform();
        PlaceOnMonitor();
        RefreshFromState();
        if (animate)
        {
            ZoomViewTo(zoom, animate: true);
        }
    }

    public void LoadLiveDraw(Rect monitorBounds, Point screenPoint, bool clearAnnotations)
    {
        EnterRole(OverlayRole.LiveDraw, monitorBounds, clearAnnotations);
        _zoomAnchor = screenPoint;
        if (_state.ZoomFactor > 1)
        {
            _state.SetZoom(1);
        }

        EnterDrawMode();
        ApplyViewTransform();
        PlaceOnMonitor();
        RefreshFromState();
    }

    public void LoadLiveZoomToolbar(Rect monitorBounds, Point screenPoint, bool clearAnnotations)
    {
        EnterRole(OverlayRole.LiveZoomToolbar, monitorBounds, clearAnnotations);
        _zoomAnchor = screenPoint;
        ApplyViewTransform();
        // Placing also raises the window above the magnifier that live zoom has just opened.
        PlaceOnMonitor();
        RefreshFromState();
    }

    public void SetLiveZoomTransform(Rect sourceRect, double zoomFactor)
    {
        if (_role != OverlayRole.LiveZoomToolbar)
        {
            return;
        }

        if (sourceRect.IsEmpty)
        {
            _contentTransform.Matrix = Matrix.Identity;
            return;
        }

        var (left, top, scale) = ZoomMath.CreateViewportTransform(_monitorBounds, sourceRect, zoomFactor);
        _viewZoom = scale;
        _contentTransform.Matrix = new Matrix(scale, 0, 0, scale, left, top);
    }

    public IReadOnlyList<IntPtr> LiveZoomExclusionHandles()
    {
        return new[] { new WindowInteropHelper(this).Handle, _toolbar.Handle }
            .Where(handle => handle != IntPtr.Zero)
            .ToArray();
    }

    public IReadOnlyList<IntPtr> LiveZoomInteractiveHandles()
    {
        return _toolbar.IsVisible && _toolbar.Handle != IntPtr.Zero ? [_toolbar.Handle] : [];
    }

    public void HideLiveZoomToolbar()
    {
        if (_role != OverlayRole.LiveZoomToolbar || _closed)
        {
            return;
        }

        CancelCrop();
        _role = OverlayRole.None;
        _toolbar.Hide();
        Hide();
    }

    public void EnterDrawMode()
    {
        LeaveClickThroughForDrawing();
        if (_state.DrawMode is DrawMode.Select or DrawMode.Off)
        {
            _state.SetDrawMode(_state.LastDrawMode);
        }

        UpdateCursor();
    }

    public void EnterSelectMode()
    {
        CommitTextEdit();
        _state.SetDrawMode(DrawMode.Select);
    }

    public void ExitDrawingMode()
    {
        CommitTextEdit();
        CancelCrop();
        // Drawing in a zoomed capture steps back to the zoom view; anything else ends the session.
        if (_role == OverlayRole.Capture && _targetZoom > 1 && _state.DrawMode != DrawMode.Off)
        {
            _state.SetDrawMode(DrawMode.Off);
            _zoomAnchor = CursorScreenPoint();
            ApplyViewTransform();
            return;
        }

        if (!BeginTelescopeZoomOut(EndSession))
        {
            EndSession();
        }
    }

    public void RequestEscape()
    {
        // The save dialog is this window's own modal; the session stays until it is answered.
        if (_savingSnapshot)
        {
            return;
        }

        if (_textEditor is not null)
        {
            CommitTextEdit();
            EnterDrawMode();
            return;
        }

        if (_pendingCrop is not null)
        {
            CancelCrop();
            return;
        }

        ExitDrawingMode();
    }

    public bool BeginTelescopeZoomOut(Action onCompleted)
    {
        if (_telescopeCompleted is not null)
        {
            // Already zooming out: the first caller's completion runs once it ends.
            return true;
        }

        if (!_state.TelescopeZoomOut || _role != OverlayRole.Capture || _viewZoom <= 1)
        {
            return false;
        }

        CommitTextEdit();
        CancelCrop();
        // Stopped first, as stopping the animation drops a pending completion.
        StopZoomAnimation();
        _telescopeCompleted = onCompleted;
        ZoomViewTo(1, animate: true, () =>
        {
            _telescopeCompleted = null;
            onCompleted();
        });
        return true;
    }

    public bool AdjustZoom(int direction)
    {
        if (_role != OverlayRole.Capture)
        {
            return false;
        }

        if (_telescopeCompleted is not null)
        {
            return true;
        }

        var zoom = direction > 0 ? ZoomMath.ZoomIn(_state.ZoomFactor) : ZoomMath.ZoomOut(_state.ZoomFactor);
        _zoomAnchor = ZoomAnchorAtCursor();
        // The view goes first, so the refresh that the state change queues finds it in step.
        ZoomViewTo(zoom, _state.AnimateZoom);
        _state.SetZoom(zoom);
        return true;
    }

    public void SetClickThrough(bool enabled)
    {
        if (enabled)
        {
            CommitTextEdit();
            CancelCrop();
        }

        _state.SetClickThrough(enabled);
        // Live zoom's window lets the mouse through whatever the state says.
        SetWindowClickThrough(enabled || _role == OverlayRole.LiveZoomToolbar);
    }

    public void SetWindowClickThrough(bool enabled)
    {
        if (_pendingCrop is not null)
        {
            // The crop holds the mouse; this is the style it restores.
            _cropRestoresClickThrough = enabled;
            return;
        }

        _windowClickThrough = enabled;
        ApplyWindowClickThrough();
    }

    /// <summary>
    /// A board covers the image behind the annotations; asking for the same board again brings the
    /// image back.
    /// </summary>
    public void RenderBoardMode(DrawMode boardMode)
    {
        if (boardMode is not (DrawMode.BoardWhiteboard or DrawMode.BoardBlackboard))
        {
            return;
        }

        _board = _board == boardMode ? null : boardMode;
        UpdateBackground();
    }

    public void RefreshFromState()
    {
        if (_closed || _role == OverlayRole.None)
        {
            return;
        }

        // A draw mode set from elsewhere (keys, the local API) overrides the toolbar's choice.
        if (_drawStyle is { } style && _drawingTool is { } tool &&
            _state.DrawMode is not (DrawMode.Off or DrawMode.Select) &&
            CombineDrawMode(style, tool) != _state.DrawMode)
        {
            _drawStyle = null;
            _drawingTool = null;
        }

        if (_role == OverlayRole.Capture && _zoomAnimation is null && Math.Abs(_state.ZoomFactor - _targetZoom) > 0.001)
        {
            _zoomAnchor = ZoomAnchorAtCursor();
            ZoomViewTo(_state.ZoomFactor, _state.AnimateZoom);
        }

        RenderOptions.SetBitmapScalingMode(_imageElement, _state.SmoothImage ? BitmapScalingMode.HighQuality : BitmapScalingMode.NearestNeighbor);
        UpdateBackground();
        RenderShapes();
        UpdateCursor();
        UpdateToolbar();
    }

    public void SetToolbarDrawStyle(DrawMode drawStyle)
    {
        ApplyToolbarChoice(drawStyle, _drawingTool ?? OverlayController.InferDrawingTool(ActiveDrawMode()));
    }

    public void SetToolbarDrawingTool(DrawMode drawingTool)
    {
        ApplyToolbarChoice(_drawStyle ?? OverlayController.InferDrawStyle(ActiveDrawMode()), drawingTool);
    }

    internal void OnToolbarDrawStyle(DrawMode drawStyle)
    {
        LeaveClickThroughForDrawing();
        SetToolbarDrawStyle(drawStyle);
    }

    internal void OnToolbarDrawingTool(DrawMode drawingTool)
    {
        LeaveClickThroughForDrawing();
        SetToolbarDrawingTool(drawingTool);
    }

    internal void OnToolbarColor(string color)
    {
        _state.SetDrawColor(color);
    }

    internal void OnToolbarClickThrough()
    {
        (_state.ClickThrough ? ToggleClickThroughRequested : ClickThroughRequested)?.Invoke(this, EventArgs.Empty);
    }

    internal void OnToolbarClose()
    {
        if (_role == OverlayRole.LiveZoomToolbar)
        {
            LiveZoomExitRequested?.Invoke(this, EventArgs.Empty);
            return;
        }

        CommitTextEdit();
        CancelCrop();
        if (!BeginTelescopeZoomOut(EndSession))
        {
            EndSession();
        }
    }

    internal void OnToolbarMoved(double offset)
    {
        _state.SetToolbarHorizontalOffset(offset);
        _toolbar.PlaceOnMonitor(_monitorBounds, _state.ToolbarHorizontalOffset);
    }

    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
    {
        base.OnDpiChanged(oldDpi, newDpi);
        // Windows suggests a new size for the new DPI; the window keeps covering its monitor.
        Dispatcher.BeginInvoke(PlaceOnMonitor, DispatcherPriority.Background);
    }

    protected override void OnClosed(EventArgs e)
    {
        // The toolbar, an owned window, has been closed with this one.
        _closed = true;
        StopZoomAnimation();
        base.OnClosed(e);
        // Closed by the system (Alt+F4) rather than by the session's end: the session ends too.
        if (_state.Enabled)
        {
            _state.SetEnabled(false);
        }

        SessionEnded?.Invoke(this, EventArgs.Empty);
    }

    private static Brush CreateFrozenBrush(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    private static Point CursorScreenPoint()
    {
        var position = Forms.Cursor.Position;
        return new Point(position.X, position.Y);
    }

    /// <summary>
    /// The image point under the cursor, on screen: zooming around it keeps what the cursor points
    /// at in view, also when drawing has held the view still while the cursor moved.
    /// </summary>
    private Point ZoomAnchorAtCursor()
    {
        var cursor = CursorScreenPoint();
        var toImage = _contentTransform.Matrix;
        toImage.Invert();
        var image = toImage.Transform(new Point(cursor.X - _monitorBounds.Left, cursor.Y - _monitorBounds.Top));
        return new Point(image.X + _monitorBounds.Left, image.Y + _monitorBounds.Top);
    }

    private static DrawMode CombineDrawMode(DrawMode style, DrawMode tool) => style switch
    {
        DrawMode.Highlighter when tool == DrawMode.Pen => DrawMode.Highlighter,
        DrawMode.LaserPointer => DrawMode.LaserPointer,
        DrawMode.Blur => tool switch
        {
            DrawMode.Pen => DrawMode.Blur,
            DrawMode.Line => DrawMode.BlurLine,
            DrawMode.Rectangle => DrawMode.BlurRectangle,
            DrawMode.Ellipse => DrawMode.BlurEllipse,
            _ => tool
        },
        _ => tool
    };

    private void EnterRole(OverlayRole role, Rect monitorBounds, bool clearAnnotations)
    {
        StopZoomAnimation();
        CommitTextEdit();
        CancelCrop();
        CancelGesture();
        _role = role;
        _monitorBounds = monitorBounds;
        // Live zoom leaves the keyboard with the application being magnified.
        ShowActivated = role != OverlayRole.LiveZoomToolbar;
        // Each role starts taking the mouse; live zoom's controller makes it click-through after.
        _windowClickThrough = false;
        _image = null;
        _imageElement.Source = null;
        _viewZoom = 1;
        _targetZoom = 1;
        foreach (var element in new FrameworkElement[] { _viewCanvas, _contentCanvas, _imageElement, _boardElement, _cropCanvas })
        {
            element.Width = monitorBounds.Width;
            element.Height = monitorBounds.Height;
        }

        if (clearAnnotations)
        {
            _state.ResetShapes();
            _board = null;
        }
    }

    private void EndSession()
    {
        if (_closed)
        {
            return;
        }

        _state.SetEnabled(false);
        Close();
    }

    private DrawMode ActiveDrawMode() => _state.DrawMode is DrawMode.Off or DrawMode.Select ? _state.LastDrawMode : _state.DrawMode;

    private void ApplyToolbarChoice(DrawMode style, DrawMode tool)
    {
        CommitTextEdit();
        _drawStyle = style;
        _drawingTool = tool;
        // The toolbar's blur and text are the plain ones; the keys choose the variants.
        _strongBlur = false;
        _textAlignment = TextAlignment.Left;
        _textBackground = false;
        _state.SetDrawMode(CombineDrawMode(style, tool));
        UpdateToolbar();
    }

    private void LeaveClickThroughForDrawing()
    {
        // Picking a tool means drawing; in live zoom the controller keeps its own click-through.
        if (_state.ClickThrough && _role != OverlayRole.LiveZoomToolbar)
        {
            SetClickThrough(false);
        }
    }

    /// <summary>
    /// Covers the monitor in physical pixels and scales the content, laid out in monitor pixels, to
    /// the window's DPI.
    /// </summary>
    private void PlaceOnMonitor()
    {
        if (_closed || _role == OverlayRole.None)
        {
            return;
        }

        var handle = new WindowInteropHelper(this).EnsureHandle();
        NativeMethods.SetWindowPos(
            handle,
            NativeMethods.HwndTopmost,
            (int)_monitorBounds.Left,
            (int)_monitorBounds.Top,
            (int)_monitorBounds.Width,
            (int)_monitorBounds.Height,
            NativeMethods.SwpNoActivate);
        var dpi = VisualTreeHelper.GetDpi(this);
        _root.LayoutTransform = new ScaleTransform(1 / dpi.DpiScaleX, 1 / dpi.DpiScaleY);
        ApplyWindowClickThrough();
    }

    private void ApplyWindowClickThrough()
    {
        var handle = new WindowInteropHelper(this).Handle;
        if (handle == IntPtr.Zero)
        {
            return;
        }

        var style = NativeMethods.GetWindowLong(handle, NativeMethods.GwlExStyle);
        NativeMethods.SetWindowLong(
            handle,
            NativeMethods.GwlExStyle,
            _windowClickThrough ? style | NativeMethods.WsExTransparent : style & ~NativeMethods.WsExTransparent);
    }

    private void UpdateBackground()
    {
        var boardShown = _board is not null && _role is OverlayRole.Capture or OverlayRole.LiveDraw;
        _boardElement.Visibility = boardShown ? Visibility.Visible : Visibility.Collapsed;
        _boardElement.Fill = _board == DrawMode.BoardBlackboard ? Brushes.Black : Brushes.White;
        _imageElement.Visibility = _role == OverlayRole.Capture && !boardShown ? Visibility.Visible : Visibility.Collapsed;
        _viewCanvas.Background = _role switch
        {
            OverlayRole.Capture => Brushes.Black,
            OverlayRole.LiveDraw => HitTestableBackground,
            // Live zoom's window stays transparent to the mouse, except while a crop is drawn.
            _ => _pendingCrop is not null ? HitTestableBackground : null
        };
    }

    private void UpdateToolbar()
    {
        if (_closed)
        {
            return;
        }

        if (!_state.ToolbarVisible || _role == OverlayRole.None || !IsVisible)
        {
            _toolbar.Hide();
            return;
        }

        if (_toolbar.Owner is null)
        {
            _toolbar.Owner = this;
        }

        _toolbar.Update(
            _state.GetStatus(),
            _drawStyle ?? OverlayController.InferDrawStyle(ActiveDrawMode()),
            _drawingTool ?? OverlayController.InferDrawingTool(ActiveDrawMode()));
        if (!_toolbar.IsVisible)
        {
            _toolbar.Show();
        }

        _toolbar.SetExcludedFromCapture(_state.HideUiFromCapture);
        _toolbar.PlaceOnMonitor(_monitorBounds, _state.ToolbarHorizontalOffset);
    }

    /// <summary>
    /// The capture is zoomed around the anchor exactly as live zoom's source rect would be, so the
    /// frozen view and the live one agree.
    /// </summary>
    private void ApplyViewTransform()
    {
        if (_role == OverlayRole.LiveZoomToolbar)
        {
            return;
        }

        if (_viewZoom <= 1)
        {
            _contentTransform.Matrix = Matrix.Identity;
            return;
        }

        var sourceRect = ZoomMath.CreateSourceRect(_monitorBounds, _zoomAnchor, _viewZoom);
        var (left, top, scale) = ZoomMath.CreateViewportTransform(_monitorBounds, sourceRect, _viewZoom);
        _contentTransform.Matrix = new Matrix(scale, 0, 0, scale, left, top);
    }

    private void ZoomViewTo(double zoom, bool animate, Action? onCompleted = null)
    {
        StopZoomAnimation();
        _targetZoom = zoom;
        if (!animate || Math.Abs(zoom - _viewZoom) < 0.001)
        {
            _viewZoom = zoom;
            ApplyViewTransform();
            RenderSelection();
            onCompleted?.Invoke();
            return;
        }

        var from = _viewZoom;
        var clock = Stopwatch.StartNew();
        _zoomAnimation = (_, _) =>
        {
            var progress = Math.Min(1, clock.Elapsed.TotalSeconds / ZoomAnimationSeconds);
            // Ease out: fast at first, settling on the target.
            _viewZoom = from + (zoom - from) * (1 - Math.Pow(1 - progress, 3));
            ApplyViewTransform();
            if (progress >= 1)
            {
                StopZoomAnimation();
                RenderSelection();
                onCompleted?.Invoke();
            }
        };
        CompositionTarget.Rendering += _zoomAnimation;
    }

    private void StopZoomAnimation()
    {
        if (_zoomAnimation is null)
        {
            return;
        }

        CompositionTarget.Rendering -= _zoomAnimation;
        _zoomAnimation = null;
        _telescopeCompleted = null;
    }

    private void CenterCursor()
    {
        Forms.Cursor.Position = new System.Drawing.Point(
            (int)(_monitorBounds.Left + _monitorBounds.Width / 2),
            (int)(_monitorBounds.Top + _monitorBounds.Height / 2));
        if (_state.DrawMode == DrawMode.Off)
        {
            _zoomAnchor = CursorScreenPoint();
            ApplyViewTransform();
        }
    }
}
