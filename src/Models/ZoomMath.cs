/*
 * Chooses zoom steps and the part of a monitor to magnify around the cursor. Factors are kept to
 * two decimals within 1–32. CreateSourceRect sizes a viewport as monitor size divided by zoom and
 * places it so the cursor keeps its relative position, then pulls it away from the viewport edges.
 * CreateViewportTransform turns that rectangle into an offset and scale that map it back over the
 * monitor.
 */
using System.Windows;

namespace Zoominator.App.Models;

public static class ZoomMath
{
    public const double MinZoomFactor = 1.0;
    public const double MaxZoomFactor = 32.0;
    public const int MoveRegions = 8;
    private const double SnapAxisRatio = 4.0;

    public static double NormalizeZoom(double zoomFactor) =>
        Math.Clamp(Math.Round(zoomFactor, 2, MidpointRounding.AwayFromZero), MinZoomFactor, MaxZoomFactor);

    public static double ZoomIn(double zoomFactor)
    {
        var current = NormalizeZoom(zoomFactor);
        // Below 2 the next step is 2, so 1.5 goes to 2; above it the factor doubles, and 32
        // doubles to 64, which clamps back to 32.
        return NormalizeZoom(current < 2.0 ? 2.0 : current * 2.0);
    }

    public static double ZoomOut(double zoomFactor)
    {
        var current = NormalizeZoom(zoomFactor);
        // At or below 2 the factor shrinks by a quarter: 2 gives 1.5, and 1.5 gives 1.125, which
        // rounds to 1.13.
        return NormalizeZoom(current > 2.0 ? current / 2.0 : current * 0.75);
    }

    public static Rect CreateSourceRect(Rect monitorBounds, Point cursorPosition, double zoomFactor)
    {
        var zoom = Math.Max(NormalizeZoom(zoomFactor), MinZoomFactor);
        var viewportWidth = Math.Max(1.0, monitorBounds.Width / zoom);
        var viewportHeight = Math.Max(1.0, monitorBounds.Height / zoom);
        var localCursorX = Math.Clamp(cursorPosition.X - monitorBounds.Left, 0.0, monitorBounds.Width);
        var localCursorY = Math.Clamp(cursorPosition.Y - monitorBounds.Top, 0.0, monitorBounds.Height);
        // Cursor fraction equals viewport fraction: width 1920, zoom 2, cursor 480 gives viewport
        // 960 and left 480 − 0.25·960 = 240.
        var localLeft = Math.Clamp(localCursorX - localCursorX / monitorBounds.Width * viewportWidth, 0.0, Math.Max(0.0, monitorBounds.Width - viewportWidth));
        var localTop = Math.Clamp(localCursorY - localCursorY / monitorBounds.Height * viewportHeight, 0.0, Math.Max(0.0, monitorBounds.Height - viewportHeight));
        localLeft = AdjustToMoveBoundary(localLeft, localCursorX, viewportWidth, monitorBounds.Width);
        localTop = AdjustToMoveBoundary(localTop, localCursorY, viewportHeight, monitorBounds.Height);
        return new Rect(monitorBounds.Left + localLeft, monitorBounds.Top + localTop, viewportWidth, viewportHeight);
    }

    public static (double Left, double Top, double Scale) CreateViewportTransform(Rect monitorBounds, Rect sourceRect, double zoomFactor)
    {
        var zoom = Math.Max(NormalizeZoom(zoomFactor), MinZoomFactor);
        // The left 240 from that example at zoom 2 becomes an offset of −480.
        return (-(sourceRect.Left - monitorBounds.Left) * zoom, -(sourceRect.Top - monitorBounds.Top) * zoom, zoom);
    }

    public static Point SnapLineEndpoint(Point start, Point end)
    {
        var deltaX = end.X - start.X;
        var deltaY = end.Y - start.Y;
        // Snaps horizontal when the vertical change is under a quarter of the horizontal.
        if (Math.Abs(deltaY) < Math.Abs(deltaX) / SnapAxisRatio)
        {
            return new Point(end.X, start.Y);
        }

        if (Math.Abs(deltaX) < Math.Abs(deltaY) / SnapAxisRatio)
        {
            return new Point(start.X, end.Y);
        }

        return end;
    }

    private static double AdjustToMoveBoundary(double coordinate, double cursor, double size, double max)
    {
        // Keeps the cursor at least an eighth of the viewport from either edge, giving 120 for a
        // 960 viewport, unless the monitor edge stops it.
        var moveRegion = size / MoveRegions;
        if (cursor - coordinate < moveRegion)
        {
            return Math.Max(0, cursor - moveRegion);
        }

        if (coordinate + size - cursor < moveRegion)
        {
            return Math.Min(cursor + moveRegion - size, max - size);
        }

        return coordinate;
    }
}
