using System.Windows;
using System.Windows.Threading;

namespace Zoominator.App.Services;

// Declared for the build; issue 5 fills it.
internal sealed class LiveZoomService : IDisposable
{
    public LiveZoomService(Dispatcher dispatcher)
    {
    }

    public event Action<Rect, double>? SourceRectChanged;

    public bool IsRunning { get; private set; }

    public Rect CurrentSourceRect { get; private set; } = Rect.Empty;

    public double CurrentZoomFactor { get; private set; } = 1;

    public bool Start(Rect monitorBounds, Point screenPoint, double zoomFactor) => throw new NotImplementedException();

    public void UpdateZoom(double zoomFactor) => throw new NotImplementedException();

    public void SetSmoothImage(bool smoothImage) => throw new NotImplementedException();

    public void SetExcludedWindows(IReadOnlyList<IntPtr> handles) => throw new NotImplementedException();

    public void SetInteractiveCursorWindows(IReadOnlyList<IntPtr> handles) => throw new NotImplementedException();

    public void SetClickThroughCursorVisible(bool visible) => throw new NotImplementedException();

    public void Stop() => throw new NotImplementedException();

    public void Dispose() => throw new NotImplementedException();
}
