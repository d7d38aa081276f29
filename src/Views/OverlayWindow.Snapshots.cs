/*
 * Takes snapshots of the overlay's view at monitor pixels and sends them to the clipboard or to a
 * PNG file picked in a save dialog. A whole snapshot renders at once. A crop runs BeginCrop,
 * BeginCropDrag, UpdateCropDrag and FinishCrop in that order: the window takes the mouse, a dashed
 * rectangle follows the drag, then the view is rendered and cut to that rectangle. CancelCrop ends
 * crop mode and restores the click-through style saved when the crop began.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Zoominator.App.Interop;
using Zoominator.App.Models;
using Zoominator.App.Services;

namespace Zoominator.App.Views;

/// <summary>
/// Snapshots of the view as shown, whole or cropped, to the clipboard or a PNG file.
/// </summary>
internal sealed partial class OverlayWindow
{
    private const uint WdaNone = 0x00;
    private const uint WdaExcludeFromCapture = 0x11;

    private readonly System.Windows.Shapes.Rectangle _cropRectangle = new()
    {
        Stroke = Brushes.White,
        StrokeThickness = 2,
        StrokeDashArray = [6, 4],
        Fill = CreateFrozenBrush(Color.FromArgb(40, 255, 255, 255))
    };

    /// <summary>
    /// Non-null exactly while crop mode is on; CancelCrop, SetWindowClickThrough and
    /// UpdateBackground all test it.
    /// </summary>
    private CropTarget? _pendingCrop;
    /// <summary>
    /// Set on mouse down; UpdateCropDrag and FinishCrop dereference it with !, so they must only
    /// run after BeginCropDrag.
    /// </summary>
    private Point? _cropStart;
    private bool _cropRestoresClickThrough;
    /// <summary>
    /// True only while the save dialog is open, so RequestEscape leaves the session alone
    /// meanwhile.
    /// </summary>
    private bool _savingSnapshot;

    private enum CropTarget
    {
        Copy,
        Save
    }

    public void CopySnapshotToClipboard()
    {
        if (RenderView() is { } image)
        {
            CopyImage(image);
        }
    }

    public void SaveSnapshot()
    {
        if (RenderView() is { } image)
        {
            SaveImage(image);
        }
    }

    public void BeginCopySnapshotCrop() => BeginCrop(CropTarget.Copy);

    public void BeginSaveSnapshotCrop() => BeginCrop(CropTarget.Save);

    internal static void SetWindowExcludedFromCapture(IntPtr handle, bool excluded)
    {
        if (handle != IntPtr.Zero)
        {
            // Windows before 10 version 2004 refuse the value; the window then stays capturable.
            NativeMethods.SetWindowDisplayAffinity(handle, excluded ? WdaExcludeFromCapture : WdaNone);
        }
    }

    /// <summary>
    /// The drag's rectangle held to the crop aspect ratio: the longer side of the drag decides.
    /// </summary>
    private static Rect CropRect(Point start, Point end, CropAspectRatio aspectRatio, Size viewSize)
    {
        var width = end.X - start.X;
        var height = end.Y - start.Y;
        var ratio = aspectRatio switch
        {
            CropAspectRatio.Square => 1.0,
            CropAspectRatio.Widescreen => 16.0 / 9.0,
            _ => 0
        };
        if (ratio > 0)
        {
            // Example: a widescreen drag of 160 by 30 gives 160 >= 30 × 16/9 ≈ 53.3, so the height
            // becomes 160 / (16/9) = 90, keeping the sign of the vertical drag.
            if (Math.Abs(width) >= Math.Abs(height) * ratio)
            {
                height = Math.Abs(width) / ratio * (height < 0 ? -1 : 1);
            }
            else
            {
                width = Math.Abs(height) * ratio * (width < 0 ? -1 : 1);
            }

            // Shrunk as a whole where it would leave the view, so the ratio holds at the edges.
            var room = Math.Min(
                (width < 0 ? start.X : viewSize.Width - start.X) / Math.Max(Math.Abs(width), 1),
                (height < 0 ? start.Y : viewSize.Height - start.Y) / Math.Max(Math.Abs(height), 1));
            // Example: starting at X 100 and dragging 200 to the left gives room 100 / 200 = 0.5,
            // so both sides halve. Math.Max(..., 1) keeps a zero-size drag from dividing by zero.
            if (room < 1)
            {
                width *= room;
                height *= room;
            }
        }

        // Rect(Point, Vector) spans the start and start plus vector, so a leftward or upward drag
        // still gives positive width and height.
        return new Rect(start, new Vector(width, height));
    }

    private void BeginCrop(CropTarget target)
    {
        if (_role == OverlayRole.None)
        {
            return;
        }

        // A pending text edit or drawing gesture is closed first, so the drag can't feed into it.
        CommitTextEdit();
        CancelGesture();
        // The crop is drawn with the mouse, so a window the mouse passes through takes it for now.
        _cropRestoresClickThrough = _windowClickThrough;
        _windowClickThrough = false;
        ApplyWindowClickThrough();
        _pendingCrop = target;
        // Must follow setting _pendingCrop: only then does live zoom's background become
        // hit-testable, letting the drag reach the window.
        UpdateBackground();
        UpdateCursor();
        // Activated so Escape reaches the window and can cancel the crop.
        Activate();
    }

    private void BeginCropDrag(Point point)
    {
        _cropStart = point;
        // The rectangle is reused; CancelCrop clears the canvas, so each crop adds it again.
        if (!_cropCanvas.Children.Contains(_cropRectangle))
        {
            _cropCanvas.Children.Add(_cropRectangle);
        }

        UpdateCropDrag(point);
    }

    private void UpdateCropDrag(Point point)
    {
        var area = CropRect(_cropStart!.Value, point, _state.CropAspectRatio, _monitorBounds.Size);
        Canvas.SetLeft(_cropRectangle, area.Left);
        Canvas.SetTop(_cropRectangle, area.Top);
        _cropRectangle.Width = area.Width;
        _cropRectangle.Height = area.Height;
    }

    private void FinishCrop(Point point)
    {
        var area = CropRect(_cropStart!.Value, point, _state.CropAspectRatio, _monitorBounds.Size);
        // Read before CancelCrop, which sets _pendingCrop to null.
        var target = _pendingCrop;
        CancelCrop();
        // Clipped to the view. A rectangle wholly outside becomes Empty, and one under a pixel in
        // either side is dropped below.
        area.Intersect(new Rect(0, 0, _monitorBounds.Width, _monitorBounds.Height));
        if (area.IsEmpty || area.Width < 1 || area.Height < 1 || RenderView() is not { } image)
        {
            return;
        }

        // The view is rendered one unit to one pixel, so view coordinates index the bitmap
        // directly; the casts truncate, e.g. 10.7 becomes 10.
        var cropped = new CroppedBitmap(image, new Int32Rect((int)area.X, (int)area.Y, (int)area.Width, (int)area.Height));
        cropped.Freeze();
        if (target == CropTarget.Copy)
        {
            CopyImage(cropped);
        }
        else
        {
            SaveImage(cropped);
        }
    }

    private void CancelCrop()
    {
        // Many paths call this outside crop mode; returning here keeps it from touching
        // click-through then.
        if (_pendingCrop is null)
        {
            return;
        }

        _pendingCrop = null;
        _cropStart = null;
        _cropCanvas.Children.Clear();
        // Applies now because _pendingCrop is already null; otherwise SetWindowClickThrough would
        // only store the value.
        SetWindowClickThrough(_cropRestoresClickThrough);
        UpdateBackground();
        UpdateCursor();
    }

    /// <summary>
    /// The view at monitor pixels: the frozen image or board with the annotations. In the live
    /// roles the desktop is captured fresh, with the overlay and its toolbar left out of the capture.
    /// </summary>
    private BitmapSource? RenderView()
    {
        if (_role == OverlayRole.None)
        {
            return null;
        }

        CommitTextEdit();
        // Outside Capture nothing stands behind the annotations but the desktop, so a fresh
        // capture of it becomes the view's background for the render.
        var live = _role != OverlayRole.Capture;
        if (live)
        {
            var overlayHandle = new WindowInteropHelper(this).Handle;
            // Both windows are left out of the capture so the snapshot does not show the overlay
            // twice.
            SetWindowExcludedFromCapture(overlayHandle, true);
            SetWindowExcludedFromCapture(_toolbar.Handle, true);
            try
            {
                var center = new Point(_monitorBounds.Left + _monitorBounds.Width / 2, _monitorBounds.Top + _monitorBounds.Height / 2);
                _viewCanvas.Background = new ImageBrush(new ScreenCaptureService().CaptureMonitorAt(center).Image);
            }
            finally
            {
                SetWindowExcludedFromCapture(overlayHandle, false);
                // The toolbar goes back to the user's hide-from-capture setting rather than simply
                // being capturable.
                SetWindowExcludedFromCapture(_toolbar.Handle, _state.HideUiFromCapture);
            }
        }

        // Hidden so selection marks stay out of the snapshot; shown again right after.
        _selectionCanvas.Visibility = Visibility.Hidden;
        _viewCanvas.UpdateLayout();
        // At 96 DPI one unit is one pixel, matching the monitor-pixel layout.
        var bitmap = new RenderTargetBitmap((int)_monitorBounds.Width, (int)_monitorBounds.Height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(_viewCanvas);
        bitmap.Freeze();
        _selectionCanvas.Visibility = Visibility.Visible;
        if (live)
        {
            // Replaces the captured desktop brush with the role's usual background.
            UpdateBackground();
        }

        return bitmap;
    }

    private void CopyImage(BitmapSource image)
    {
        try
        {
            Clipboard.SetImage(image);
        }
        catch (System.Runtime.InteropServices.ExternalException)
        {
            // Another program holds the clipboard open.
            ZoominatorDialog.ShowMessage(this, "Copy snapshot", "We couldn't copy the snapshot. Try again.", "OK");
        }
    }

    private void SaveImage(BitmapSource image)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Save snapshot",
            Filter = "PNG image (*.png)|*.png",
            DefaultExt = ".png",
            AddExtension = true,
            FileName = $"Zoominator {DateTime.Now:yyyy-MM-dd HHmmss}.png",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)
        };
        // The finally clears the flag whether the dialog is answered, cancelled or throws.
        _savingSnapshot = true;
        try
        {
            // ShowDialog returns a nullable bool; only an explicit true goes on to write the file.
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }
        }
        finally
        {
            _savingSnapshot = false;
        }

        try
        {
            // Only I/O and access errors are caught and reported below; other exceptions
            // propagate.
            using var stream = File.Create(dialog.FileName);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(image));
            encoder.Save(stream);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            ZoominatorDialog.ShowMessage(this, "Save snapshot", "We couldn't save the snapshot.", "OK");
        }
    }
}
