/*
 * Runs one screen overlay through three kinds of session: a frozen capture of a monitor (zoomed,
 * or at 1x for drawing), live drawing over the running desktop, and live zoom driven by
 * LiveZoomService. Public entry points run their work on the UI dispatcher, read the shared
 * ZoominatorState, and call private helpers that stop live zoom, adjust state, then create or
 * reuse the single OverlayWindow and load it. State Changed events and live-zoom source-rect
 * events come back here and are passed on to the window on the dispatcher thread. Freezing live
 * zoom into a drawing session sets a flag, so that when that window's session ends, live zoom is
 * started again.
 */
using System.Windows;
using Forms = System.Windows.Forms;
using Zoominator.App.Models;
using Zoominator.App.Views;

namespace Zoominator.App.Services;

internal sealed class OverlayController : IDisposable
{
    /// <summary>
    /// Shared model read by every entry point; its Changed event, subscribed in the constructor,
    /// drives OnStateChanged.
    /// </summary>
    private readonly ZoominatorState _state;
    private readonly System.Windows.Threading.Dispatcher _dispatcher;
    private readonly ScreenCaptureService _screenCaptureService;
    private readonly LiveZoomService _liveZoomService;
    /// <summary>
    /// The one overlay window, or null between sessions; EnsureOverlayWindow creates it lazily, and
    /// CloseOverlayWindow or the window's own SessionEnded event clears it.
    /// </summary>
    private OverlayWindow? _overlayWindow;
    /// <summary>
    /// Set when a static session was entered from live zoom, so OnOverlaySessionEnded restarts live
    /// zoom once that window ends; DisableCore and StartLiveZoom clear it.
    /// </summary>
    private bool _restoreLiveZoomAfterStaticSession;
    /// <summary>
    /// Guard held while OnOverlaySessionEnded restarts live zoom, so a nested SessionEnded raised
    /// during that start cannot trigger a second restart.
    /// </summary>
    private bool _restoringLiveZoom;

    public OverlayController(
        ZoominatorState state,
        System.Windows.Threading.Dispatcher dispatcher,
        ScreenCaptureService screenCaptureService)
    {
        _state = state;
        _dispatcher = dispatcher;
        _screenCaptureService = screenCaptureService;
        // The controller owns this service: it is created here and disposed, with both
        // subscriptions removed, in Dispose.
        _liveZoomService = new LiveZoomService(dispatcher);
        _liveZoomService.SourceRectChanged += OnLiveZoomSourceRectChanged;
        _state.Changed += OnStateChanged;
    }

    /// <summary>
    /// Does no marshalling of its own, because Disable and Enable each invoke on the dispatcher;
    /// turning on from here uses a 2x zoom.
    /// </summary>
    public void Toggle()
    {
        if (_state.Enabled)
        {
            Disable();
            return;
        }

        Enable(2.0);
    }

    public void ToggleZoom(Rect? targetBounds = null)
    {
        _dispatcher.Invoke(() =>
        {
            // Zoom toggling is ignored while live zoom or click-through is active; those modes are
            // left through their own commands.
            if (_state.LiveZoom || _state.ClickThrough)
            {
                return;
            }

            // Only a session zoomed above 1x counts as zoomed and is turned off; a 1x drawing
            // session is instead recaptured at 2x with its annotations kept.
            if (_state.Enabled && _state.ZoomFactor > 1.0)
            {
                Disable();
                return;
            }

            SwitchToStaticCapture(zoomFactor: 2.0, clearAnnotations: !_state.Enabled, zoomCenter: TargetCenter(targetBounds));
        });
    }

    /// <summary>
    /// A null zoomFactor keeps the current zoom, and annotations survive when a session is already
    /// running.
    /// </summary>
    public void Enable(double? zoomFactor = null, Rect? targetBounds = null)
    {
        _dispatcher.Invoke(() =>
        {
            SwitchToStaticCapture(zoomFactor, clearAnnotations: !_state.Enabled, zoomCenter: TargetCenter(targetBounds));
        });
    }

    public void Annotate(Rect? targetBounds = null)
    {
        _dispatcher.Invoke(() =>
        {
            if (!_state.Enabled)
            {
                // Select, and Off (the zoom view a zoom session leaves behind), are never used as the
                // starting mode of a session; the last drawing mode is used instead.
                var mode = _state.DrawMode is DrawMode.Select or DrawMode.Off ? _state.LastDrawMode : _state.DrawMode;
                StartDrawSessionFromIdle(mode, targetBounds);
                return;
            }

            // Inside a session, Select is swapped for the last drawing mode so the window enters
            // an actual drawing tool.
            if (_state.DrawMode == DrawMode.Select)
            {
                _state.SetDrawMode(_state.LastDrawMode);
            }

            _overlayWindow?.EnterDrawMode();
        });
    }

    public void ToggleLiveDraw(Rect? targetBounds = null)
    {
        _dispatcher.Invoke(() =>
        {
            // A live-draw window that is already up is the toggle-off case; a static capture
            // session is converted instead.
            if (_state.Enabled && _overlayWindow?.IsLiveDraw == true)
            {
                _overlayWindow.ExitDrawingMode();
                return;
            }

            // From idle, any leftover window is closed and zoom reset to 1, so the new live-draw
            // session is unzoomed with empty annotations; an active session keeps its annotations.
            var createdSession = !_state.Enabled;
            if (createdSession)
            {
                CloseOverlayWindow();
                _state.SetZoom(1.0);
            }

            StartLiveDraw(clearAnnotations: createdSession, targetBounds);
        });
    }

    /// <summary>
    /// Same path as ToggleLiveDraw, except an existing live-draw session is left alone, so repeated
    /// calls have no further effect.
    /// </summary>
    public void EnsureLiveDraw(Rect? targetBounds = null)
    {
        _dispatcher.Invoke(() =>
        {
            if (_state.Enabled && _overlayWindow?.IsLiveDraw == true)
            {
                return;
            }

            var createdSession = !_state.Enabled;
            if (createdSession)
            {
                CloseOverlayWindow();
                _state.SetZoom(1.0);
            }

            StartLiveDraw(clearAnnotations: createdSession, targetBounds);
        });
    }

    public void ToggleLiveZoom(Rect? targetBounds = null)
    {
        _dispatcher.Invoke(() =>
        {
            // Either the state flag or the running service counts as on, so even a mismatch
            // between the two leads to an exit.
            if (_state.LiveZoom || _liveZoomService.IsRunning)
            {
                ExitLiveZoomCore();
                return;
            }

            StartLiveZoom(clearAnnotations: !_state.Enabled, targetBounds);
        });
    }

    public void ExitLiveZoom()
    {
        _dispatcher.Invoke(ExitLiveZoomCore);
    }

    /// <summary>
    /// Escape ends live zoom here; otherwise the window decides what Escape means in its current
    /// mode.
    /// </summary>
    public void HandleEscapeShortcut()
    {
        _dispatcher.Invoke(() =>
        {
            if (_state.LiveZoom || _liveZoomService.IsRunning)
            {
                ExitLiveZoomCore();
                return;
            }

            _overlayWindow?.RequestEscape();
        });
    }

    /// <summary>
    /// Zoom is only ever raised above 1x here: a null or at-most-1 factor leaves a running live
    /// zoom as it is. For example, EnsureLiveZoom(zoomFactor: 3.0) while running sets zoom to 3,
    /// and OnStateChanged then pushes 3 to the service.
    /// </summary>
    public void EnsureLiveZoom(Rect? targetBounds = null, double? zoomFactor = null)
    {
        _dispatcher.Invoke(() =>
        {
            if (!_liveZoomService.IsRunning)
            {
                StartLiveZoom(clearAnnotations: !_state.Enabled, targetBounds, zoomFactor);
                return;
            }

            if (zoomFactor.HasValue && zoomFactor.Value > 1.0)
            {
                _state.SetZoom(zoomFactor.Value);
            }
        });
    }

    /// <summary>
    /// The draw style and tool come from the window when one exists, otherwise they are inferred
    /// from the mode; for example, BlurRectangle gives style Blur and tool Rectangle.
    /// </summary>
    public ZoominatorStatus GetStatus()
    {
        return _dispatcher.Invoke(() =>
        {
            var status = _state.GetStatus();
            var drawStyle = _overlayWindow?.CurrentDrawStyle ?? InferDrawStyle(status.DrawMode);
            var drawingTool = _overlayWindow?.CurrentDrawingTool ?? InferDrawingTool(status.DrawMode);
            // When state still says live zoom but the service is not running, the status reports
            // every session flag off instead of a live zoom that shows nothing.
            if (status.LiveZoom && !_liveZoomService.IsRunning)
            {
                return status with
                {
                    Enabled = false,
                    Zoom = false,
                    LiveZoom = false,
                    LiveDraw = false,
                    ClickThrough = false,
                    DrawStyle = drawStyle,
                    DrawingTool = drawingTool
                };
            }

            // LiveDraw is not stored in state; it is derived from the window, and a live zoom
            // session never reports it.
            return status with
            {
                LiveDraw = status.Enabled && !status.LiveZoom && _overlayWindow?.IsLiveDraw == true,
                DrawStyle = drawStyle,
                DrawingTool = drawingTool
            };
        });
    }

    public void ToggleDrawMode()
    {
        _dispatcher.Invoke(() =>
        {
            // Click-through is dropped first so the overlay can receive the pointer input that
            // drawing needs.
            if (_state.ClickThrough)
            {
                _overlayWindow?.SetClickThrough(false);
            }

            // During live zoom, toggling draw mode freezes the magnified view into a static
            // capture, using the last drawing mode.
            if (_liveZoomService.IsRunning)
            {
                SwitchLiveZoomToStaticCapture(_state.LastDrawMode);
                return;
            }

            if (!_state.Enabled)
            {
                StartDrawSessionFromIdle(_state.LastDrawMode);
                return;
            }

            // Off is the zoom view that follows the mouse: like Select, it is not drawing yet.
            if (_state.DrawMode is DrawMode.Select or DrawMode.Off)
            {
                _state.SetDrawMode(_state.LastDrawMode);
                return;
            }

            // Any remaining mode is a real drawing tool, so the toggle leaves drawing through the
            // window.
            _overlayWindow?.ExitDrawingMode();
        });
    }

    public void ExitDrawingMode()
    {
        _dispatcher.Invoke(() =>
        {
            // Each case is a single step: clearing click-through is the whole action if it was on,
            // live zoom ends the session and discards shapes, and an idle controller only records
            // Select for next time.
            if (_state.ClickThrough)
            {
                _overlayWindow?.SetClickThrough(false);
                return;
            }

            if (_liveZoomService.IsRunning)
            {
                StopLiveZoom();
                _state.ResetShapes();
                _state.SetEnabled(false);
                return;
            }

            if (_state.Enabled)
            {
                _overlayWindow?.ExitDrawingMode();
            }
            else
            {
                _state.SetDrawMode(DrawMode.Select);
            }
        });
    }

    public void Disable()
    {
        _dispatcher.Invoke(() =>
        {
            // A true result means the window is running a zoom-out animation and will call
            // DisableCore itself as the callback; otherwise teardown happens now.
            if (_overlayWindow?.BeginTelescopeZoomOut(DisableCore) == true)
            {
                return;
            }

            DisableCore();
        });
    }

    public void DisableImmediately()
    {
        _dispatcher.Invoke(DisableCore);
    }

    private void DisableCore()
    {
        // Clearing the restore flag first means an explicit disable can never be followed by live
        // zoom starting again. Click-through is reset on the window before it closes; shapes are
        // then cleared and Enabled is set false.
        _restoreLiveZoomAfterStaticSession = false;
        StopLiveZoom();
        _overlayWindow?.SetClickThrough(false);
        CloseOverlayWindow();
        _state.ResetShapes();
        _state.SetEnabled(false);
    }

    public void ZoomIn()
    {
        _dispatcher.Invoke(() =>
        {
            // Zoom steps are ignored in plain live draw, which shows the unzoomed desktop. The
            // window gets the first chance through AdjustZoom, and state steps the factor when
            // there is no window or it declines.
            if (_overlayWindow?.IsLiveDraw == true && !_liveZoomService.IsRunning)
            {
                return;
            }

            if (_overlayWindow?.AdjustZoom(+1) != true)
            {
                _state.ZoomIn();
            }
        });
    }

    public void ZoomOut()
    {
        _dispatcher.Invoke(() =>
        {
            // Mirrors ZoomIn with a step of -1.
            if (_overlayWindow?.IsLiveDraw == true && !_liveZoomService.IsRunning)
            {
                return;
            }

            if (_overlayWindow?.AdjustZoom(-1) != true)
            {
                _state.ZoomOut();
            }
        });
    }

    public bool AdjustTextSize(double delta)
    {
        // Returns false when no window is open, and persist: true asks the window to keep the new
        // size.
        return _dispatcher.Invoke(() =>
            _overlayWindow?.AdjustTextSize(delta, persist: true) == true);
    }

    public void CopySnapshot()
    {
        // The snapshot commands do nothing when no overlay window is open.
        _dispatcher.Invoke(() => _overlayWindow?.CopySnapshotToClipboard());
    }

    public void BeginCopySnapshotCrop()
    {
        _dispatcher.Invoke(() => _overlayWindow?.BeginCopySnapshotCrop());
    }

    public void SaveSnapshot()
    {
        _dispatcher.Invoke(() => _overlayWindow?.SaveSnapshot());
    }

    public void BeginSaveSnapshotCrop()
    {
        _dispatcher.Invoke(() => _overlayWindow?.BeginSaveSnapshotCrop());
    }

    public void SetDrawMode(DrawMode mode)
    {
        _dispatcher.Invoke(() =>
        {
            // Choosing Select while already in Select acts as a toggle back to the last drawing
            // mode in a session, and does nothing when idle.
            if (mode == DrawMode.Select && _state.DrawMode == DrawMode.Select)
            {
                if (_state.Enabled)
                {
                    _state.SetDrawMode(_state.LastDrawMode);
                    _overlayWindow?.EnterDrawMode();
                }

                return;
            }

            if (_state.ClickThrough)
            {
                _overlayWindow?.SetClickThrough(false);
            }

            // A drawing mode during live zoom freezes it; Select during live zoom falls through
            // and only updates state.
            if (_liveZoomService.IsRunning && mode != DrawMode.Select)
            {
                SwitchLiveZoomToStaticCapture(mode);
                return;
            }

            // From idle, a drawing mode opens a new 1x capture session, while Select only records
            // the mode.
            if (!_state.Enabled && mode != DrawMode.Select)
            {
                StartDrawSessionFromIdle(mode);
                return;
            }

            _state.SetDrawMode(mode);
        });
    }

    public void SetDrawStyle(DrawMode drawStyle)
    {
        _dispatcher.Invoke(() =>
        {
            // Only Pen, Highlighter, LaserPointer and Blur are accepted; any other value is
            // ignored.
            if (!IsDrawStyleMode(drawStyle))
            {
                return;
            }

            if (_state.ClickThrough)
            {
                _overlayWindow?.SetClickThrough(false);
            }

            if (_liveZoomService.IsRunning)
            {
                SwitchLiveZoomToStaticCapture(drawStyle);
                return;
            }

            if (!_state.Enabled)
            {
                StartDrawSessionFromIdle(drawStyle);
                return;
            }

            // Within a session, the window's toolbar turns the style into a concrete draw mode.
            _overlayWindow?.SetToolbarDrawStyle(drawStyle);
        });
    }

    public void SetDrawingTool(DrawMode drawingTool)
    {
        _dispatcher.Invoke(() =>
        {
            // Only Pen and the shape tools from Line to Counter are accepted; blur shapes and
            // other modes are ignored.
            if (!IsDrawingToolMode(drawingTool))
            {
                return;
            }

            if (_state.ClickThrough)
            {
                _overlayWindow?.SetClickThrough(false);
            }

            if (_liveZoomService.IsRunning)
            {
                SwitchLiveZoomToStaticCapture(drawingTool);
                return;
            }

            if (!_state.Enabled)
            {
                StartDrawSessionFromIdle(drawingTool);
                return;
            }

            _overlayWindow?.SetToolbarDrawingTool(drawingTool);
        });
    }

    public void RenderBoard(DrawMode boardMode)
    {
        _dispatcher.Invoke(() =>
        {
            // Only the whiteboard and blackboard modes are accepted.
            if (boardMode != DrawMode.BoardWhiteboard && boardMode != DrawMode.BoardBlackboard)
            {
                return;
            }

            if (_state.ClickThrough)
            {
                _overlayWindow?.SetClickThrough(false);
            }

            // A Pen session is opened first if none is active, either by freezing live zoom or
            // from idle; an existing static session keeps its current mode. The board is then
            // drawn on whichever window results.
            if (_liveZoomService.IsRunning)
            {
                SwitchLiveZoomToStaticCapture(DrawMode.Pen);
            }
            else if (!_state.Enabled)
            {
                StartDrawSessionFromIdle(DrawMode.Pen);
            }

            _overlayWindow?.RenderBoardMode(boardMode);
        });
    }

    public void EnterDrawMode()
    {
        _dispatcher.Invoke(() =>
        {
            // Live zoom is frozen into a static capture with the last drawing mode, because
            // drawing needs a still image.
            if (_liveZoomService.IsRunning)
            {
                SwitchLiveZoomToStaticCapture(_state.LastDrawMode);
                return;
            }

            if (!_state.Enabled)
            {
                StartDrawSessionFromIdle(_state.LastDrawMode);
                return;
            }

            // Enabled covers both static draw mode and live-draw (click-through) sessions.
            _overlayWindow?.EnterDrawMode();
        });
    }

    public void EnterSelectMode()
    {
        _dispatcher.Invoke(() =>
        {
            // A call during a live zoom session is a no-op rather than a switch.
            if (_liveZoomService.IsRunning)
            {
                return;
            }

            // Entering Select while already in Select toggles back to drawing, the same as
            // SetDrawMode(Select).
            if (_state.DrawMode == DrawMode.Select)
            {
                if (_state.Enabled)
                {
                    _state.SetDrawMode(_state.LastDrawMode);
                    _overlayWindow?.EnterDrawMode();
                }

                return;
            }

            // When idle there is no window to put into Select mode, so nothing happens.
            if (!_state.Enabled)
            {
                return;
            }

            _overlayWindow?.EnterSelectMode();
        });
    }

    public void EnterClickThroughMode()
    {
        // Click-through needs an active session; EnterClickThroughModeCore checks this.
        _dispatcher.Invoke(EnterClickThroughModeCore);
    }

    public void ToggleClickThrough()
    {
        _dispatcher.Invoke(() =>
        {
            // With no session there is nothing to make click-through.
            if (!_state.Enabled)
            {
                return;
            }

            if (_state.ClickThrough)
            {
                DisableExplicitClickThrough();
                return;
            }

            EnterClickThroughModeCore();
        });
    }

    public void DeleteSelectedShape()
    {
        // Calls the state directly on the caller's thread, without going through the dispatcher.
        _state.DeleteSelectedShape();
    }

    public void ShowShortcutKeys()
    {
        // BeginInvoke queues the dialog and returns at once instead of waiting for it. The owner
        // is the overlay when one is open, else the application's main window, and no dialog is
        // shown if neither exists.
        _dispatcher.BeginInvoke(() =>
        {
            var owner = _overlayWindow ?? System.Windows.Application.Current.MainWindow;
            if (owner is not null)
            {
                ShortcutKeysDialog.ShowFor(owner, _state);
            }
        });
    }

    private void OnStateChanged(object? sender, EventArgs e)
    {
        // Changed may fire on any thread, so calls from other threads are posted back to the
        // dispatcher and handled there.
        if (!_dispatcher.CheckAccess())
        {
            _dispatcher.InvokeAsync(() => OnStateChanged(sender, e));
            return;
        }

        // During live zoom a state change either ends it, when Enabled went false, or pushes the
        // click-through cursor, smoothing and zoom factor to the service.
        if (_liveZoomService.IsRunning)
        {
            if (!_state.Enabled)
            {
                StopLiveZoom();
                return;
            }

            _liveZoomService.SetClickThroughCursorVisible(_state.ClickThrough);
            _liveZoomService.SetSmoothImage(_state.SmoothImage);
            _liveZoomService.UpdateZoom(_state.ZoomFactor);
            // Queued rather than run inline, so the window refresh happens after this handler
            // returns.
            _dispatcher.InvokeAsync(() =>
            {
                _overlayWindow?.RefreshFromState();
                // Re-read exclusion zones after the layout updates.
                if (_overlayWindow?.IsLiveZoomToolbar == true)
                {
                    _liveZoomService.SetExcludedWindows(_overlayWindow.LiveZoomExclusionHandles());
                    _liveZoomService.SetInteractiveCursorWindows(_overlayWindow.LiveZoomInteractiveHandles());
                }
            });
            return;
        }

        // When idle there is no session view to refresh.
        if (!_state.Enabled)
        {
            return;
        }

        _dispatcher.InvokeAsync(() =>
        {
            _overlayWindow?.RefreshFromState();
        });
    }

    public void Dispose()
    {
        // Only the subscriptions and the live zoom service are released here; the overlay window
        // is not closed.
        _state.Changed -= OnStateChanged;
        _liveZoomService.SourceRectChanged -= OnLiveZoomSourceRectChanged;
        _liveZoomService.Dispose();
    }

    private void OnLiveZoomSourceRectChanged(Rect sourceRect, double zoomFactor)
    {
        // Source-rect events may also come from another thread and are posted back to the
        // dispatcher the same way. The window uses the rect and factor to place its transform over
        // the magnified area.
        if (!_dispatcher.CheckAccess())
        {
            _dispatcher.InvokeAsync(() => OnLiveZoomSourceRectChanged(sourceRect, zoomFactor));
            return;
        }

        _overlayWindow?.SetLiveZoomTransform(sourceRect, zoomFactor);
    }

    private void StopLiveZoom()
    {
        // Captured before Stop, so the toolbar is hidden only if live zoom was actually running.
        // The LiveZoom flag is written only when set, which lets every path call this whether or
        // not live zoom is active.
        var wasRunning = _liveZoomService.IsRunning;
        _liveZoomService.SetClickThroughCursorVisible(false);
        _liveZoomService.Stop();
        if (wasRunning && _overlayWindow is { IsLiveZoomToolbar: true })
        {
            _overlayWindow.HideLiveZoomToolbar();
        }

        if (_state.LiveZoom)
        {
            _state.SetLiveZoom(false);
        }
    }

    private void SwitchToStaticCapture(double? zoomFactor, bool clearAnnotations, Point? zoomCenter = null)
    {
        // Live zoom is stopped and click-through cleared before the monitor is captured.
        StopLiveZoom();
        _state.SetClickThrough(false);
        // Switching into the static capture path always needs a drawing tool —
        // never a stale Select.
        EnsureNonSelectDrawMode();
        if (zoomFactor.HasValue)
        {
            _state.SetZoom(zoomFactor.Value);
        }

        // The monitor under the chosen point is captured and loaded into the reused or new window,
        // which is then shown and activated. Enabled is set last, so the refresh it triggers
        // reaches a window that already holds the capture.
        var screenPoint = zoomCenter ?? CursorPoint();
        var capture = _screenCaptureService.CaptureMonitorAt(screenPoint);
        var overlay = EnsureOverlayWindow();
        overlay.LoadCapture(capture, screenPoint, clearAnnotations);
        overlay.Show();
        overlay.Activate();
        _state.SetEnabled(true);
    }

    private void StartDrawSessionFromIdle(DrawMode initialMode, Rect? targetBounds = null)
    {
        // Always starts from a fresh window at 1x with cleared annotations; passing a null
        // zoomFactor keeps the 1.0 just set.
        CloseOverlayWindow();
        _state.SetZoom(1.0);
        _state.SetDrawMode(initialMode);
        SwitchToStaticCapture(zoomFactor: null, clearAnnotations: true, zoomCenter: TargetCenter(targetBounds));
    }

    private void StartLiveDraw(bool clearAnnotations, Rect? targetBounds = null)
    {
        _state.SetClickThrough(false);
        if (_state.DrawMode == DrawMode.Select)
        {
            _state.SetDrawMode(_state.LastDrawMode);
        }

        // Live draw captures nothing; it needs only the bounds of the target monitor, which are
        // read before live zoom is stopped.
        var screenPoint = TargetCenter(targetBounds);
        var monitorBounds = _screenCaptureService.GetMonitorBoundsAt(screenPoint);
        StopLiveZoom();
        var overlay = EnsureOverlayWindow();
        overlay.LoadLiveDraw(monitorBounds, screenPoint, clearAnnotations);
        overlay.Show();
        overlay.Activate();
        _state.SetEnabled(true);
    }

    private void SwitchLiveZoomToStaticCapture(DrawMode drawMode)
    {
        // Read before StopLiveZoom, so the frozen session inherits the magnification live zoom was
        // showing.
        var sourceRect = _liveZoomService.CurrentSourceRect;
        var zoomFactor = _liveZoomService.CurrentZoomFactor;
        // The capture is zoomed around the cursor held to the monitor live zoom was magnifying,
        // the point live zoom placed its source rect by, so the frozen image matches what was on
        // screen; an empty source rect falls back to the cursor.
        var screenPoint = CursorPoint();
        if (!sourceRect.IsEmpty)
        {
            var monitor = _screenCaptureService.GetMonitorBoundsAt(new Point(sourceRect.Left + sourceRect.Width / 2, sourceRect.Top + sourceRect.Height / 2));
            // Example: on a monitor spanning 0..1920 by 0..1080, a cursor at (2500, 300) clamps to
            // (1919, 300).
            screenPoint = new Point(Math.Clamp(screenPoint.X, monitor.Left, monitor.Right - 1), Math.Clamp(screenPoint.Y, monitor.Top, monitor.Bottom - 1));
        }

        // Set before the switch, so ending this static window later brings live zoom back.
        _restoreLiveZoomAfterStaticSession = true;
        StopLiveZoom();
        _state.SetClickThrough(false);
        _state.SetZoom(zoomFactor);
        // Select cannot start a drawing session, so the last drawing mode is used in its place.
        _state.SetDrawMode(drawMode == DrawMode.Select ? _state.LastDrawMode : drawMode);
        SwitchToStaticCapture(zoomFactor: null, clearAnnotations: false, zoomCenter: screenPoint);
    }

    private void StartLiveZoom(bool clearAnnotations, Rect? targetBounds = null, double? zoomFactor = null)
    {
        // Live zoom is back, so no static session that came from it is left to restore it later.
        _restoreLiveZoomAfterStaticSession = false;
        _state.SetClickThrough(false);
        EnsureNonSelectDrawMode();
        // An explicit factor above 1 wins; otherwise a factor of 1 or less is raised to 2, so live
        // zoom started from a 1x live-draw session opens at 2x.
        if (zoomFactor.HasValue && zoomFactor.Value > 1.0)
        {
            _state.SetZoom(zoomFactor.Value);
        }
        else if (_state.ZoomFactor <= 1.0)
        {
            _state.SetZoom(2.0);
        }

        var screenPoint = TargetCenter(targetBounds);
        var monitorBounds = _screenCaptureService.GetMonitorBoundsAt(screenPoint);
        // Enabled and LiveZoom are set before Start; if Start fails, both are rolled back and no
        // window is created or shown.
        _state.SetEnabled(true);
        _state.SetLiveZoom(true);
        if (!_liveZoomService.Start(monitorBounds, screenPoint, _state.ZoomFactor))
        {
            _state.SetLiveZoom(false);
            _state.SetEnabled(false);
            return;
        }

        _liveZoomService.SetSmoothImage(_state.SmoothImage);

        var overlay = EnsureOverlayWindow();
        overlay.LoadLiveZoomToolbar(monitorBounds, screenPoint, clearAnnotations);
        overlay.Show();
        // Window-level click-through is separate from the state's ClickThrough flag. It stays on
        // while live zoom runs so input reaches the desktop, and the explicit mode and its cursor
        // stay off until requested.
        overlay.SetWindowClickThrough(true);
        _liveZoomService.SetClickThroughCursorVisible(false);
        overlay.SetLiveZoomTransform(_liveZoomService.CurrentSourceRect, _liveZoomService.CurrentZoomFactor);
        overlay.RefreshFromState();
        // Handles are read after the refresh so they match the toolbar just loaded.
        _liveZoomService.SetExcludedWindows(overlay.LiveZoomExclusionHandles());
        _liveZoomService.SetInteractiveCursorWindows(overlay.LiveZoomInteractiveHandles());
    }

    private void EnterClickThroughModeCore()
    {
        if (!_state.Enabled)
        {
            return;
        }

        // Click-through needs a live view underneath, so a static capture is first turned into
        // live zoom (above 1x) or live draw (at 1x), with its annotations kept.
        SwitchToLiveModeForClickThrough();
        _overlayWindow?.SetClickThrough(true);
        if (_liveZoomService.IsRunning)
        {
            // The service's click-through cursor is shown only while live zoom runs; live draw has
            // no service cursor.
            _liveZoomService.SetClickThroughCursorVisible(true);
        }
    }

    private void DisableExplicitClickThrough()
    {
        // During live zoom, turning explicit click-through off puts back the window-level
        // click-through that live zoom runs with.
        _overlayWindow?.SetClickThrough(false);
        if (_liveZoomService.IsRunning)
        {
            _overlayWindow?.SetWindowClickThrough(true);
            _liveZoomService.SetClickThroughCursorVisible(false);
        }
    }

    private void SwitchToLiveModeForClickThrough()
    {
        // Already live, so there is nothing to convert.
        if (_liveZoomService.IsRunning || _overlayWindow?.IsLiveDraw == true)
        {
            return;
        }

        if (_state.ZoomFactor > 1.0)
        {
            StartLiveZoom(clearAnnotations: false);
        }
        else
        {
            StartLiveDraw(clearAnnotations: false);
        }
    }

    private OverlayWindow EnsureOverlayWindow()
    {
        if (_overlayWindow is not null)
        {
            return _overlayWindow;
        }

        // Four window events are subscribed here, and CloseOverlayWindow detaches the same four.
        _overlayWindow = new OverlayWindow(_state);
        _overlayWindow.SessionEnded += OnOverlaySessionEnded;
        _overlayWindow.ClickThroughRequested += OnOverlayClickThroughRequested;
        _overlayWindow.ToggleClickThroughRequested += OnOverlayToggleClickThroughRequested;
        _overlayWindow.LiveZoomExitRequested += OnOverlayLiveZoomExitRequested;
        return _overlayWindow;
    }

    private void OnOverlayClickThroughRequested(object? sender, EventArgs e)
    {
        EnterClickThroughMode();
    }

    private void OnOverlayToggleClickThroughRequested(object? sender, EventArgs e)
    {
        ToggleClickThrough();
    }

    private void OnOverlayLiveZoomExitRequested(object? sender, EventArgs e)
    {
        ExitLiveZoomCore();
    }

    private void OnOverlaySessionEnded(object? sender, EventArgs e)
    {
        // Reached only when the window ends itself, because CloseOverlayWindow unsubscribes first.
        // The reference check ensures that only the current window's ending clears the field.
        if (ReferenceEquals(sender, _overlayWindow))
        {
            _overlayWindow = null;
        }

        if (!_restoreLiveZoomAfterStaticSession || _restoringLiveZoom)
        {
            return;
        }

        // The flag is consumed before the restart so this session end triggers only one restart.
        _restoreLiveZoomAfterStaticSession = false;
        _restoringLiveZoom = true;
        try
        {
            StartLiveZoom(clearAnnotations: false);
        }
        finally
        {
            _restoringLiveZoom = false;
        }
    }

    private static Point CursorPoint()
    {
        // Forms reports the cursor in screen pixels, which are copied into a WPF Point unchanged.
        var screenPoint = Forms.Cursor.Position;
        return new Point(screenPoint.X, screenPoint.Y);
    }

    private static Point TargetCenter(Rect? targetBounds)
    {
        // Example: bounds at (100, 200) sized 400x300 give (300, 350); null, empty or zero-size
        // bounds fall back to the cursor.
        if (targetBounds is { } bounds && !bounds.IsEmpty && bounds.Width > 0 && bounds.Height > 0)
        {
            return new Point(bounds.Left + bounds.Width / 2, bounds.Top + bounds.Height / 2);
        }

        return CursorPoint();
    }

    private void CloseOverlayWindow()
    {
        var window = _overlayWindow;
        if (window is null)
        {
            return;
        }

        // Handlers are detached and the field cleared before Close, so no SessionEnded raised
        // while closing reaches this controller or restarts live zoom.
        window.SessionEnded -= OnOverlaySessionEnded;
        window.ClickThroughRequested -= OnOverlayClickThroughRequested;
        window.ToggleClickThroughRequested -= OnOverlayToggleClickThroughRequested;
        window.LiveZoomExitRequested -= OnOverlayLiveZoomExitRequested;
        _overlayWindow = null;
        window.Close();
    }

    private void ExitLiveZoomCore()
    {
        // Does nothing when neither the state flag nor the service shows live zoom.
        if (!_state.LiveZoom && !_liveZoomService.IsRunning)
        {
            return;
        }

        // Leaving live zoom ends the whole session: click-through is cleared, shapes are discarded
        // and Enabled goes false.
        StopLiveZoom();
        _state.SetClickThrough(false);
        _state.ResetShapes();
        _state.SetEnabled(false);
    }

    // If the current mode is Select, restore the last drawing mode.
    private void EnsureNonSelectDrawMode()
    {
        if (_state.DrawMode == DrawMode.Select)
        {
            _state.SetDrawMode(_state.LastDrawMode);
        }
    }

    // The drawing style a mode belongs to: Pen for Pen/Shapes, Blur for Blur, or the
    // style itself for Highlighter/Laser Pointer.
    internal static DrawMode InferDrawStyle(DrawMode mode) => mode switch
    {
        DrawMode.Highlighter => DrawMode.Highlighter,
        DrawMode.LaserPointer => DrawMode.LaserPointer,
        DrawMode.Blur or DrawMode.BlurLine or DrawMode.BlurRectangle or DrawMode.BlurEllipse => DrawMode.Blur,
        _ => DrawMode.Pen
    };

    // The shape tool a mode belongs to: the mode itself when it's a shape tool
    // (Line…Counter), the matching shape for a blur shape, otherwise Pen.
    internal static DrawMode InferDrawingTool(DrawMode mode) => mode switch
    {
        DrawMode.BlurLine => DrawMode.Line,
        DrawMode.BlurRectangle => DrawMode.Rectangle,
        DrawMode.BlurEllipse => DrawMode.Ellipse,
        DrawMode.Line or DrawMode.Arrow or DrawMode.Rectangle or DrawMode.Ellipse or DrawMode.Callout or DrawMode.Text or DrawMode.Counter => mode,
        _ => DrawMode.Pen
    };

    /// <summary>
    /// The values SetDrawStyle accepts; Blur here is the style, not one of the blur shape modes.
    /// </summary>
    private static bool IsDrawStyleMode(DrawMode mode)
    {
        return mode is DrawMode.Pen or DrawMode.Highlighter or DrawMode.LaserPointer or DrawMode.Blur;
    }

    /// <summary>
    /// The values SetDrawingTool accepts: Pen plus the shape tools that InferDrawingTool returns
    /// unchanged.
    /// </summary>
    private static bool IsDrawingToolMode(DrawMode mode)
    {
        return mode is DrawMode.Pen or DrawMode.Line or DrawMode.Arrow or DrawMode.Rectangle
            or DrawMode.Ellipse or DrawMode.Callout or DrawMode.Text or DrawMode.Counter;
    }
}
