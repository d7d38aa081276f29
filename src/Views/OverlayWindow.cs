using System.Windows;
using Zoominator.App.Models;
using Zoominator.App.Services;

namespace Zoominator.App.Views;

// Declared for the build; issues 6 to 9 fill it.
internal sealed class OverlayWindow : Window
{
    public OverlayWindow(ZoominatorState state) => throw new NotImplementedException();

    public event EventHandler? SessionEnded;
    public event EventHandler? ClickThroughRequested;
    public event EventHandler? ToggleClickThroughRequested;
    public event EventHandler? LiveZoomExitRequested;

    public bool IsLiveDraw { get; }
    public bool IsLiveZoomToolbar { get; }
    public DrawMode? CurrentDrawStyle { get; }
    public DrawMode? CurrentDrawingTool { get; }

    public void LoadCapture(ScreenCapture capture, Point screenPoint, bool clearAnnotations) => throw new NotImplementedException();
    public void LoadLiveDraw(Rect monitorBounds, Point screenPoint, bool clearAnnotations) => throw new NotImplementedException();
    public void LoadLiveZoomToolbar(Rect monitorBounds, Point screenPoint, bool clearAnnotations) => throw new NotImplementedException();
    public void SetLiveZoomTransform(Rect sourceRect, double zoomFactor) => throw new NotImplementedException();
    public IReadOnlyList<IntPtr> LiveZoomExclusionHandles() => throw new NotImplementedException();
    public IReadOnlyList<IntPtr> LiveZoomInteractiveHandles() => throw new NotImplementedException();
    public void HideLiveZoomToolbar() => throw new NotImplementedException();
    public void EnterDrawMode() => throw new NotImplementedException();
    public void EnterSelectMode() => throw new NotImplementedException();
    public void ExitDrawingMode() => throw new NotImplementedException();
    public void RequestEscape() => throw new NotImplementedException();
    public bool BeginTelescopeZoomOut(Action onCompleted) => throw new NotImplementedException();
    public bool AdjustZoom(int direction) => throw new NotImplementedException();
    public bool AdjustTextSize(double delta, bool persist) => throw new NotImplementedException();
    public void SetClickThrough(bool enabled) => throw new NotImplementedException();
    public void SetWindowClickThrough(bool enabled) => throw new NotImplementedException();
    public void RenderBoardMode(DrawMode boardMode) => throw new NotImplementedException();
    public void RefreshFromState() => throw new NotImplementedException();
    public void SetToolbarDrawStyle(DrawMode drawStyle) => throw new NotImplementedException();
    public void SetToolbarDrawingTool(DrawMode drawingTool) => throw new NotImplementedException();
    public void CopySnapshotToClipboard() => throw new NotImplementedException();
    public void SaveSnapshot() => throw new NotImplementedException();
    public void BeginCopySnapshotCrop() => throw new NotImplementedException();
    public void BeginSaveSnapshotCrop() => throw new NotImplementedException();
}
