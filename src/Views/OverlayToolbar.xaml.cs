using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using Zoominator.App.Interop;
using Zoominator.App.Models;

namespace Zoominator.App.Views;

/// <summary>
/// The overlay's toolbar: a small window of its own, owned by the overlay, so that live zoom can
/// leave it out of the magnified picture and screen capture can be kept from seeing it.
/// </summary>
internal sealed partial class OverlayToolbar : Window
{
    private const double TopMargin = 12;

    private readonly OverlayWindow _overlay;
    private Rect _monitorBounds;
    private double _horizontalOffset;

    public OverlayToolbar(OverlayWindow overlay)
    {
        InitializeComponent();
        _overlay = overlay;
        SourceInitialized += (_, _) =>
        {
            // Clicking the toolbar leaves the keyboard with the overlay.
            NativeMethods.SetWindowLong(
                Handle,
                NativeMethods.GwlExStyle,
                NativeMethods.GetWindowLong(Handle, NativeMethods.GwlExStyle) | NativeMethods.WsExNoActivate | NativeMethods.WsExToolWindow);
        };
    }

    public IntPtr Handle => new WindowInteropHelper(this).Handle;

    public void Update(ZoominatorStatus status, DrawMode drawStyle, DrawMode drawingTool)
    {
        foreach (var button in StylePanel.Children.OfType<ToggleButton>())
        {
            button.IsChecked = (string)button.Tag == drawStyle.ToString();
        }

        foreach (var button in ToolPanel.Children.OfType<ToggleButton>())
        {
            button.IsChecked = (string)button.Tag == drawingTool.ToString();
        }

        ColorSwatches.ItemsSource = status.AvailableColors
            .Select(color => new ColorSwatch(color, StringComparer.OrdinalIgnoreCase.Equals(color, status.DrawColor)))
            .ToList();
        ClickThroughButton.IsChecked = status.ClickThrough;
    }

    /// <summary>
    /// Centred at the top of the monitor, moved sideways by the offset but kept on the monitor.
    /// Positions are physical pixels, like the monitor bounds.
    /// </summary>
    public void PlaceOnMonitor(Rect monitorBounds, double horizontalOffset)
    {
        _monitorBounds = monitorBounds;
        if (Handle == IntPtr.Zero || !NativeMethods.GetWindowRect(Handle, out var rect))
        {
            return;
        }

        var width = rect.Right - rect.Left;
        _horizontalOffset = ClampOffset(horizontalOffset, width);
        NativeMethods.SetWindowPos(
            Handle,
            NativeMethods.HwndTopmost,
            (int)(monitorBounds.Left + (monitorBounds.Width - width) / 2 + _horizontalOffset),
            (int)(monitorBounds.Top + TopMargin * VisualTreeHelper.GetDpi(this).DpiScaleY),
            0,
            0,
            NativeMethods.SwpNoSize | NativeMethods.SwpNoActivate);
    }

    public void SetExcludedFromCapture(bool excluded) => OverlayWindow.SetWindowExcludedFromCapture(Handle, excluded);

    private double ClampOffset(double offset, double width)
    {
        var limit = Math.Max(0, (_monitorBounds.Width - width) / 2);
        return Math.Clamp(offset, -limit, limit);
    }

    private void Grip_DragDelta(object sender, DragDeltaEventArgs e)
    {
        if (NativeMethods.GetWindowRect(Handle, out var rect))
        {
            // The change is in this window's DIPs; the offset is in physical pixels.
            var change = e.HorizontalChange * VisualTreeHelper.GetDpi(this).DpiScaleX;
            _overlay.OnToolbarMoved(ClampOffset(_horizontalOffset + change, rect.Right - rect.Left));
        }
    }

    private void StyleButton_Click(object sender, RoutedEventArgs e)
    {
        _overlay.OnToolbarDrawStyle(Enum.Parse<DrawMode>((string)((FrameworkElement)sender).Tag));
    }

    private void ToolButton_Click(object sender, RoutedEventArgs e)
    {
        _overlay.OnToolbarDrawingTool(Enum.Parse<DrawMode>((string)((FrameworkElement)sender).Tag));
    }

    private void ColorButton_Click(object sender, RoutedEventArgs e)
    {
        _overlay.OnToolbarColor((string)((FrameworkElement)sender).Tag);
    }

    private void ClickThroughButton_Click(object sender, RoutedEventArgs e)
    {
        _overlay.OnToolbarClickThrough();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        _overlay.OnToolbarClose();
    }

    public sealed record ColorSwatch(string Color, bool IsCurrent);
}
