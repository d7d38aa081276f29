/*
 * Holds one editable annotation as a mutable list of control points plus style settings. The
 * public constructor gives each shape a new Id and fills the other settings with per-mode defaults
 * through the private constructor chain. Clone keeps the same Id while copying the points into a
 * new list. Bounds covers every point, while BodyBounds covers only the first two points for
 * callouts and audio notes. For callouts that leaves a third point, the tail, which is created
 * lazily and which ResizeBodyTo never moves.
 */
using System.Windows;

namespace Zoominator.App.Models;

/// <summary>
/// Stores a persistent annotation in the same coordinate space as the source image.
/// The app keeps shapes separate from the final PNG artifact so annotations can be edited until the user saves or copies.
/// </summary>
public sealed class AnnotationShape
{
    /// <summary>
    /// NormalBlurRadius is the BlurRadius the constructor chain assigns unless another value is
    /// passed.
    /// </summary>
    public const double NormalBlurRadius = 20;
    public const double StrongBlurRadius = 40;

    /// <summary>
    /// A new shape starts unselected and left-aligned, with no text background and not as a
    /// highlighter. Its text and font size come from the mode.
    /// </summary>
    public AnnotationShape(DrawMode mode, string color, double lineWidth, IReadOnlyList<Point> points)
        : this(Guid.NewGuid(), mode, color, lineWidth, points, DefaultTextFor(mode), false)
    {
    }

    private AnnotationShape(Guid id, DrawMode mode, string color, double lineWidth, IReadOnlyList<Point> points, string text, bool selected)
        : this(id, mode, color, lineWidth, points, text, selected, TextAlignment.Left, DefaultFontSizeFor(mode), false)
    {
    }

    private AnnotationShape(Guid id, DrawMode mode, string color, double lineWidth, IReadOnlyList<Point> points, string text, bool selected, TextAlignment textAlignment, double fontSize, bool hasTextBackground, double blurRadius = NormalBlurRadius, bool isHighlighter = false)
    {
        Id = id;
        Mode = mode;
        Color = color;
        LineWidth = lineWidth;
        // ToList stores a separate list, so later edits to Points never reach the caller's list,
        // and Clone's copy stays independent of the original.
        Points = points.ToList();
        Text = text;
        Selected = selected;
        TextAlignment = textAlignment;
        FontSize = fontSize;
        HasTextBackground = hasTextBackground;
        BlurRadius = blurRadius;
        IsHighlighter = isHighlighter;
    }

    public Guid Id { get; }

    public DrawMode Mode { get; set; }

    public string Color { get; set; }

    public double LineWidth { get; set; }

    public string Text { get; set; }

    public TextAlignment TextAlignment { get; set; }

    public double FontSize { get; set; }

    public bool HasTextBackground { get; set; }

    public double BlurRadius { get; set; }

    public bool IsHighlighter { get; set; }

    public List<Point> Points { get; }

    public bool Selected { get; set; }

    /// <summary>
    /// Returns the bounds of all control points of the shape.
    /// </summary>
    public Rect Bounds
    {
        get
        {
            if (Points.Count == 0)
            {
                return Rect.Empty;
            }

            // For points (10,40) and (30,5) this yields a rect from (10,5) to (30,40), which is 20
            // wide and 35 tall.
            var minX = Points.Min(p => p.X);
            var minY = Points.Min(p => p.Y);
            var maxX = Points.Max(p => p.X);
            var maxY = Points.Max(p => p.Y);
            return new Rect(new Point(minX, minY), new Point(maxX, maxY));
        }
    }

    /// <summary>
    /// Returns the visible shape body. For callouts, points[2] is the tail target and must not participate in resize handles.
    /// </summary>
    public Rect BodyBounds => Mode is DrawMode.Callout or DrawMode.AudioNote && Points.Count >= 2
        ? Normalize(new Rect(Points[0], Points[1]))
        : Bounds;

    /// <summary>
    /// The clone shares the original's Id, so it refers to the same annotation while being changed
    /// separately.
    /// </summary>
    public AnnotationShape Clone() => new(Id, Mode, Color, LineWidth, Points, Text, Selected, TextAlignment, FontSize, HasTextBackground, BlurRadius, IsHighlighter);

    public Point GetCalloutTail()
    {
        if (Points.Count >= 3)
        {
            return Points[2];
        }

        // The default tail sits 22 below the body and right of its left edge by 35% of the width,
        // capped at 54. A body at left 100 and bottom 80 that is 200 wide gives min(70,54)=54, so
        // the tail lands at (154,102).
        var body = BodyBounds;
        if (body.IsEmpty)
        {
            // With no points at all, the body is Rect.Empty and the origin is returned.
            return Points.Count > 0 ? Points[0] : new Point();
        }

        return new Point(body.Left + Math.Min(body.Width * 0.35, 54), body.Bottom + 22);
    }

    public void EnsureCalloutTail()
    {
        // The default tail is added only to a callout with exactly two points, so repeated calls
        // do nothing.
        if (Mode != DrawMode.Callout || Points.Count < 2 || Points.Count >= 3)
        {
            return;
        }

        Points.Add(GetCalloutTail());
    }

    public void SetCalloutTail(Point point)
    {
        if (Mode != DrawMode.Callout)
        {
            return;
        }

        // If the callout has fewer than two points, no tail is created and the point is ignored.
        EnsureCalloutTail();
        if (Points.Count >= 3)
        {
            Points[2] = point;
        }
    }

    public void Move(Vector delta)
    {
        for (var i = 0; i < Points.Count; i++)
        {
            Points[i] += delta;
        }
    }

    /// <summary>
    /// Scales every control point from the old selection bounds to the new bounds.
    /// This preserves shape proportions regardless of stroke thickness.
    /// </summary>
    public void ResizeTo(Rect newBounds)
    {
        var oldBounds = Bounds;
        // A zero width or height would cause division by zero below. Single points and perfectly
        // horizontal or vertical strokes therefore cannot be resized.
        if (oldBounds.IsEmpty || oldBounds.Width <= 0 || oldBounds.Height <= 0 || newBounds.Width <= 0 || newBounds.Height <= 0)
        {
            return;
        }

        for (var i = 0; i < Points.Count; i++)
        {
            // Each point keeps its relative position. With old bounds (0,0,100,50) and new bounds
            // (10,10,200,100), the point (50,25) maps to (110,60).
            var normalizedX = (Points[i].X - oldBounds.Left) / oldBounds.Width;
            var normalizedY = (Points[i].Y - oldBounds.Top) / oldBounds.Height;
            Points[i] = new Point(
                newBounds.Left + normalizedX * newBounds.Width,
                newBounds.Top + normalizedY * newBounds.Height);
        }
    }

    public void ResizeBodyTo(Rect newBounds)
    {
        if (Mode is not DrawMode.Callout and not DrawMode.AudioNote || Points.Count < 2)
        {
            ResizeTo(newBounds);
            return;
        }

        var oldBounds = BodyBounds;
        if (oldBounds.IsEmpty || newBounds.Width <= 0 || newBounds.Height <= 0)
        {
            return;
        }

        // A degenerate body cannot be scaled, so its two corners are placed on the new rectangle
        // directly.
        if (oldBounds.Width <= 0 || oldBounds.Height <= 0)
        {
            Points[0] = newBounds.TopLeft;
            Points[1] = newBounds.BottomRight;
            return;
        }

        // Only the two body corners are mapped, which leaves the callout tail at its target.
        for (var i = 0; i < Math.Min(2, Points.Count); i++)
        {
            var normalizedX = (Points[i].X - oldBounds.Left) / oldBounds.Width;
            var normalizedY = (Points[i].Y - oldBounds.Top) / oldBounds.Height;
            Points[i] = new Point(
                newBounds.Left + normalizedX * newBounds.Width,
                newBounds.Top + normalizedY * newBounds.Height);
        }
    }

    /// <summary>
    /// Any mode other than Text or Counter, not just callouts, starts with the text "Callout".
    /// </summary>
    private static string DefaultTextFor(DrawMode mode) => mode switch
    {
        DrawMode.Text => string.Empty,
        DrawMode.Counter => "1",
        _ => "Callout"
    };

    private static double DefaultFontSizeFor(DrawMode mode) => mode == DrawMode.Callout ? 18 : 24;

    /// <summary>
    /// Normalizes negative-width and negative-height rectangles produced by drags in any direction.
    /// </summary>
    private static Rect Normalize(Rect rect) => new(
        Math.Min(rect.Left, rect.Right),
        Math.Min(rect.Top, rect.Bottom),
        Math.Abs(rect.Width),
        Math.Abs(rect.Height));
}
