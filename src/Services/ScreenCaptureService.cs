/*
 * Finds the monitor under a screen point and copies its pixels through GDI+ into a frozen WPF
 * image. CaptureMonitorAt takes its bounds from GetMonitorBoundsAt, so the image and the bounds it
 * carries describe the same monitor.
 */
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Zoominator.App.Interop;
using Forms = System.Windows.Forms;

namespace Zoominator.App.Services;

/// <summary>
/// A frozen image of one monitor, with the monitor's bounds in physical screen pixels.
/// </summary>
internal sealed record ScreenCapture(Rect Bounds, BitmapSource Image);

internal sealed class ScreenCaptureService
{
    public Rect GetMonitorBoundsAt(Point screenPoint)
    {
        // Screen.FromPoint returns the nearest monitor for a point outside every monitor; the cast
        // drops fractions.
        var bounds = Forms.Screen.FromPoint(new System.Drawing.Point((int)screenPoint.X, (int)screenPoint.Y)).Bounds;
        return new Rect(bounds.Left, bounds.Top, bounds.Width, bounds.Height);
    }

    public ScreenCapture CaptureMonitorAt(Point screenPoint)
    {
        var bounds = GetMonitorBoundsAt(screenPoint);
        using var bitmap = new System.Drawing.Bitmap((int)bounds.Width, (int)bounds.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
        {
            // Copies from the monitor's top-left screen corner into the bitmap's origin.
            graphics.CopyFromScreen((int)bounds.Left, (int)bounds.Top, 0, 0, bitmap.Size, System.Drawing.CopyPixelOperation.SourceCopy);
        }

        // GetHbitmap creates a GDI object that the garbage collector does not free.
        var hBitmap = bitmap.GetHbitmap();
        try
        {
            var image = Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            // Frozen so the image can be shared with other threads and never changes afterwards.
            image.Freeze();
            return new ScreenCapture(bounds, image);
        }
        finally
        {
            // Deleted in finally, so the GDI handle goes even when the conversion throws.
            NativeMethods.DeleteObject(hBitmap);
        }
    }
}
