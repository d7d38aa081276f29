using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using Zoominator.App.Models;
using Path = System.Windows.Shapes.Path;

namespace Zoominator.App.Views;

/// <summary>
/// Drawing with the mouse, and turning the state's shapes into visuals.
/// </summary>
internal sealed partial class OverlayWindow
{
    private const double HighlighterOpacity = 0.45;
    private const double HighlighterWidthFactor = 3;
    private const double BlurStrokeWidthFactor = 4;
    private const double CounterSizeFactor = 1.6;
    private const string TextFontFamily = "Segoe UI";

    private readonly List<Point> _strokePoints = [];
    private readonly HashSet<Guid> _erasedShapeIds = [];
    private DrawMode? _strokeMode;
    private bool _strokeHighlighter;
    private bool _strongBlur;
    private TextAlignment _textAlignment = TextAlignment.Left;
    private bool _textBackground;
    private BitmapSource? _pixelatedImage;
    private BitmapSource? _pixelatedSource;

    private static bool IsTextBearing(AnnotationShape shape) =>
        shape.Mode is DrawMode.Text or DrawMode.TextArrow or DrawMode.Callout or DrawMode.Counter;

    private static bool IsLineLike(DrawMode mode) => mode is DrawMode.Line or DrawMode.Arrow or DrawMode.BlurLine or DrawMode.TextArrow;

    private static bool IsBlurMode(DrawMode mode) =>
        mode is DrawMode.Blur or DrawMode.BlurLine or DrawMode.BlurRectangle or DrawMode.BlurEllipse or DrawMode.FilledBlur or DrawMode.Pixelate;

    private static bool IsFreehand(DrawMode mode) =>
        mode is DrawMode.Pen or DrawMode.Highlighter or DrawMode.Highlight or DrawMode.LaserPointer or DrawMode.Blur or DrawMode.Eraser;

    private static Color ParseColor(string color)
    {
        return ColorConverter.ConvertFromString(color) is Color value ? value : Colors.Red;
    }

    /// <summary>
    /// Black or white, whichever reads better on the given colour.
    /// </summary>
    private static Brush ContrastBrush(Color color)
    {
        var luminance = (0.299 * color.R + 0.587 * color.G + 0.114 * color.B) / 255;
        return luminance > 0.6 ? Brushes.Black : Brushes.White;
    }

    /// <summary>
    /// The tools held while dragging replace the stroke and shape tools: Shift a line, Ctrl a
    /// rectangle, Tab an ellipse, Ctrl+Shift an arrow.
    /// </summary>
    private static DrawMode HeldDrawMode(DrawMode mode)
    {
        if (mode is not (DrawMode.Pen or DrawMode.Highlighter or DrawMode.Highlight or DrawMode.Line or DrawMode.Arrow
            or DrawMode.Rectangle or DrawMode.Ellipse or DrawMode.FillRectangle or DrawMode.FillEllipse))
        {
            return mode;
        }

        var control = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        var shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        if (control && shift)
        {
            return DrawMode.Arrow;
        }

        if (control)
        {
            return DrawMode.Rectangle;
        }

        if (shift)
        {
            return DrawMode.Line;
        }

        return Keyboard.IsKeyDown(Key.Tab) ? DrawMode.Ellipse : mode;
    }

    private void OnViewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (_role == OverlayRole.None || _zoomAnimation is not null)
        {
            return;
        }

        if (_pendingCrop is not null)
        {
            BeginCropDrag(e.GetPosition(_viewCanvas));
            _viewCanvas.CaptureMouse();
            e.Handled = true;
            return;
        }

        if (_role == OverlayRole.LiveZoomToolbar)
        {
            return;
        }

        var point = e.GetPosition(_contentCanvas);
        if (_textEditor is not null)
        {
            if (_textEditor.IsMouseOver)
            {
                return;
            }

            CommitTextEdit();
        }

        e.Handled = true;
        switch (_state.DrawMode)
        {
            case DrawMode.Off:
                // In the zoom view a click starts drawing.
                EnterDrawMode();
                return;
            case DrawMode.Select:
                BeginSelectionGesture(point, e.ClickCount);
                break;
            case DrawMode.LiveDraw or DrawMode.LiveDrawOn or DrawMode.AudioNote or DrawMode.BoardWhiteboard or DrawMode.BoardBlackboard:
                return;
            default:
                if (!BeginStroke(point))
                {
                    return;
                }

                break;
        }

        _viewCanvas.CaptureMouse();
    }

    private void OnViewMouseMove(object sender, MouseEventArgs e)
    {
        if (_role == OverlayRole.Capture && _state.DrawMode == DrawMode.Off && _zoomAnimation is null && _pendingCrop is null)
        {
            // The zoom view follows the mouse.
            _zoomAnchor = CursorScreenPoint();
            ApplyViewTransform();
            return;
        }

        if (e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        if (_cropStart is not null)
        {
            UpdateCropDrag(e.GetPosition(_viewCanvas));
            return;
        }

        var point = e.GetPosition(_contentCanvas);
        if (_selectionGesture is not null)
        {
            UpdateSelectionGesture(point);
            return;
        }

        if (_strokeMode is { } mode)
        {
            ContinueStroke(mode, point);
        }
    }

    private void OnViewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        _viewCanvas.ReleaseMouseCapture();
        if (_cropStart is not null)
        {
            FinishCrop(e.GetPosition(_viewCanvas));
            return;
        }

        if (_selectionGesture is not null)
        {
            FinishSelectionGesture(e.GetPosition(_contentCanvas));
            return;
        }

        if (_strokeMode is not null)
        {
            FinishStroke();
        }
    }

    private void OnViewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Modified wheels belong to the global mouse hook; the plain wheel zooms.
        if (Keyboard.Modifiers == ModifierKeys.None && e.Delta != 0)
        {
            AdjustZoom(e.Delta > 0 ? 1 : -1);
            e.Handled = true;
        }
    }

    private bool BeginStroke(Point point)
    {
        var mode = HeldDrawMode(_state.DrawMode);
        switch (mode)
        {
            case DrawMode.Text:
                BeginTextEdit(CreateShape(DrawMode.Text, [point]), isNew: true);
                return false;
            case DrawMode.Counter:
                AddCounter(point);
                return false;
        }

        _strokeMode = mode;
        _strokeHighlighter = _state.DrawMode is DrawMode.Highlighter or DrawMode.Highlight || _drawStyle == DrawMode.Highlighter;
        _strokePoints.Clear();
        _strokePoints.Add(point);
        _erasedShapeIds.Clear();
        if (mode == DrawMode.Eraser)
        {
            EraseAt(point);
        }

        return true;
    }

    private void ContinueStroke(DrawMode mode, Point point)
    {
        if (IsFreehand(mode))
        {
            _strokePoints.Add(point);
        }
        else
        {
            var start = _strokePoints[0];
            var end = _state.SnapToGrid && IsLineLike(mode) ? ZoomMath.SnapLineEndpoint(start, point) : point;
            _strokePoints.RemoveRange(1, _strokePoints.Count - 1);
            _strokePoints.Add(end);
        }

        if (mode == DrawMode.Eraser)
        {
            EraseAt(point);
            return;
        }

        _previewCanvas.Children.Clear();
        if (CreateShapeVisual(CreateStrokeShape(mode)) is { } preview)
        {
            _previewCanvas.Children.Add(preview);
        }
    }

    private void FinishStroke()
    {
        var mode = _strokeMode!.Value;
        _strokeMode = null;
        _previewCanvas.Children.Clear();
        if (mode == DrawMode.Eraser)
        {
            if (_erasedShapeIds.Count > 0)
            {
                _state.SelectShapes(_erasedShapeIds);
                _state.DeleteSelectedShape();
            }

            _erasedShapeIds.Clear();
            return;
        }

        if (IsFreehand(mode))
        {
            // A click without a drag leaves a dot.
            if (_strokePoints.Count == 1)
            {
                _strokePoints.Add(_strokePoints[0]);
            }
        }
        else if (_strokePoints.Count < 2 || _strokePoints[0] == _strokePoints[1])
        {
            return;
        }

        var shape = CreateStrokeShape(mode);
        if (mode == DrawMode.LaserPointer)
        {
            FadeLaserStroke(shape);
            return;
        }

        if (mode is DrawMode.Callout or DrawMode.TextArrow)
        {
            // Both carry text: it is typed before the shape is stored.
            shape.Text = string.Empty;
            BeginTextEdit(shape, isNew: true);
            return;
        }

        _state.AddShape(shape);
    }

    private AnnotationShape CreateStrokeShape(DrawMode mode)
    {
        var points = mode == DrawMode.Arrow && _state.DrawArrowsFromStart && _strokePoints.Count == 2
            ? new List<Point> { _strokePoints[1], _strokePoints[0] }
            : _strokePoints.ToList();
        var shape = CreateShape(mode, points);
        shape.IsHighlighter = _strokeHighlighter;
        if (mode == DrawMode.Callout)
        {
            shape.EnsureCalloutTail();
        }

        return shape;
    }

    private AnnotationShape CreateShape(DrawMode mode, IReadOnlyList<Point> points)
    {
        var shape = new AnnotationShape(mode, _state.DrawColor, _state.LineWidth, points);
        if (IsBlurMode(mode))
        {
            shape.BlurRadius = _strongBlur ? AnnotationShape.StrongBlurRadius : AnnotationShape.NormalBlurRadius;
        }

        if (mode is DrawMode.Text or DrawMode.TextArrow)
        {
            shape.FontSize = _state.FontSize;
        }

        if (mode == DrawMode.Text)
        {
            shape.TextAlignment = _textAlignment;
            shape.HasTextBackground = _textBackground;
        }

        return shape;
    }

    private void AddCounter(Point point)
    {
        var next = _state.Shapes
            .Where(shape => shape.Mode == DrawMode.Counter)
            .Select(shape => int.TryParse(shape.Text, out var number) ? number : 0)
            .DefaultIfEmpty(0)
            .Max() + 1;
        var shape = CreateShape(DrawMode.Counter, [point]);
        shape.Text = next.ToString(System.Globalization.CultureInfo.InvariantCulture);
        _state.AddShape(shape);
    }

    private void EraseAt(Point point)
    {
        if (!_state.ShapesVisible)
        {
            return;
        }

        var erased = false;
        foreach (var shape in _state.Shapes)
        {
            if (!_erasedShapeIds.Contains(shape.Id) && HitTest(shape, point))
            {
                _erasedShapeIds.Add(shape.Id);
                erased = true;
            }
        }

        if (erased)
        {
            RenderShapes();
        }
    }

    /// <summary>
    /// The laser's stroke is shown, then fades away; it is never stored.
    /// </summary>
    private void FadeLaserStroke(AnnotationShape shape)
    {
        if (CreateShapeVisual(shape) is not { } visual)
        {
            return;
        }

        _laserCanvas.Children.Add(visual);
        var fade = new DoubleAnimation(0, TimeSpan.FromSeconds(0.4))
        {
            BeginTime = TimeSpan.FromSeconds(_state.LaserFadeDelaySeconds)
        };
        fade.Completed += (_, _) => _laserCanvas.Children.Remove(visual);
        visual.BeginAnimation(OpacityProperty, fade);
    }

    private void RenderShapes()
    {
        _shapesCanvas.Children.Clear();
        if (_state.ShapesVisible)
        {
            foreach (var shape in _state.Shapes)
            {
                if (ReferenceEquals(shape, _editedShape) || _erasedShapeIds.Contains(shape.Id))
                {
                    continue;
                }

                if (CreateShapeVisual(shape) is { } visual)
                {
                    _shapesCanvas.Children.Add(visual);
                }
            }
        }

        RenderSelection();
    }

    private UIElement? CreateShapeVisual(AnnotationShape shape)
    {
        var color = ParseColor(shape.Color);
        var brush = new SolidColorBrush(color);
        var highlighter = shape.IsHighlighter || shape.Mode is DrawMode.Highlighter or DrawMode.Highlight;
        UIElement? visual = shape.Mode switch
        {
            DrawMode.Pen or DrawMode.Highlighter or DrawMode.Highlight or DrawMode.LaserPointer or DrawMode.Line
                or DrawMode.Arrow or DrawMode.Rectangle or DrawMode.Ellipse => StrokePath(shape, brush, highlighter),
            DrawMode.FillRectangle or DrawMode.FillEllipse => new Path { Data = ShapeGeometry(shape), Fill = brush },
            DrawMode.Callout => CreateCalloutVisual(shape, color),
            DrawMode.Text => CreateTextVisual(shape, color).Element,
            DrawMode.TextArrow => CreateTextArrowVisual(shape, brush, color),
            DrawMode.Counter => CreateCounterVisual(shape, color).Element,
            _ when IsBlurMode(shape.Mode) => CreateBlurVisual(shape),
            _ => null
        };
        if (visual is not null && highlighter && shape.Mode is not (DrawMode.Highlighter or DrawMode.Highlight))
        {
            visual.Opacity = HighlighterOpacity;
        }

        return visual;
    }

    private Path StrokePath(AnnotationShape shape, Brush brush, bool highlighter)
    {
        var freehandHighlighter = shape.Mode is DrawMode.Highlighter or DrawMode.Highlight;
        return new Path
        {
            Data = ShapeGeometry(shape),
            Stroke = brush,
            StrokeThickness = StrokeWidth(shape),
            StrokeStartLineCap = freehandHighlighter ? PenLineCap.Square : PenLineCap.Round,
            StrokeEndLineCap = freehandHighlighter ? PenLineCap.Square : PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            Opacity = freehandHighlighter && highlighter ? HighlighterOpacity : 1
        };
    }

    /// <summary>
    /// The outline of a stroke or shape in image pixels; text-bearing shapes are measured instead.
    /// </summary>
    private static Geometry ShapeGeometry(AnnotationShape shape)
    {
        var points = shape.Points;
        if (points.Count == 0)
        {
            return Geometry.Empty;
        }

        var start = points[0];
        var end = points[^1];
        switch (shape.Mode)
        {
            case DrawMode.Line or DrawMode.BlurLine:
                return new LineGeometry(start, end);
            case DrawMode.Arrow or DrawMode.TextArrow:
                return ArrowGeometry(start, end, shape.LineWidth);
            case DrawMode.Rectangle or DrawMode.FillRectangle or DrawMode.BlurRectangle or DrawMode.FilledBlur or DrawMode.Pixelate:
                return new RectangleGeometry(new Rect(start, end));
            case DrawMode.Ellipse or DrawMode.FillEllipse or DrawMode.BlurEllipse:
                return new EllipseGeometry(new Rect(start, end));
            default:
                var figure = new PathFigure { StartPoint = start, IsFilled = false };
                figure.Segments.Add(new PolyLineSegment(points.Skip(1), true));
                return new PathGeometry([figure]);
        }
    }

    private static Geometry ArrowGeometry(Point tail, Point head, double lineWidth)
    {
        var geometry = new GeometryGroup();
        geometry.Children.Add(new LineGeometry(tail, head));
        var direction = head - tail;
        if (direction.Length > 0)
        {
            direction.Normalize();
            var length = Math.Max(12, lineWidth * 3.5);
            foreach (var angle in new[] { 28.0, -28.0 })
            {
                var rotation = Matrix.Identity;
                rotation.Rotate(angle);
                geometry.Children.Add(new LineGeometry(head, head - rotation.Transform(direction) * length));
            }
        }

        return geometry;
    }

    private (FrameworkElement Element, Rect Bounds) CreateTextVisual(AnnotationShape shape, Color color)
    {
        var text = new TextBlock
        {
            Text = shape.Text,
            FontFamily = new FontFamily(TextFontFamily),
            FontSize = shape.FontSize,
            Foreground = new SolidColorBrush(color),
            TextAlignment = shape.TextAlignment
        };
        FrameworkElement element = shape.HasTextBackground
            ? new Border { Background = ContrastBrush(color), Padding = new Thickness(shape.FontSize * 0.2), Child = text }
            : text;
        element.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var size = element.DesiredSize;
        var anchor = shape.Points.Count > 0 ? shape.Points[0] : new Point();
        // Right-aligned text ends at its anchor.
        var left = shape.TextAlignment == TextAlignment.Right ? anchor.X - size.Width : anchor.X;
        Canvas.SetLeft(element, left);
        Canvas.SetTop(element, anchor.Y);
        return (element, new Rect(new Point(left, anchor.Y), size));
    }

    private (FrameworkElement Element, Rect Bounds) CreateCounterVisual(AnnotationShape shape, Color color)
    {
        var size = shape.FontSize * CounterSizeFactor;
        var center = shape.Points.Count > 0 ? shape.Points[0] : new Point();
        var element = new Grid { Width = size, Height = size };
        element.Children.Add(new System.Windows.Shapes.Ellipse { Fill = new SolidColorBrush(color) });
        element.Children.Add(new TextBlock
        {
            Text = shape.Text,
            FontFamily = new FontFamily(TextFontFamily),
            FontSize = shape.FontSize,
            FontWeight = FontWeights.Bold,
            Foreground = ContrastBrush(color),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        });
        Canvas.SetLeft(element, center.X - size / 2);
        Canvas.SetTop(element, center.Y - size / 2);
        return (element, new Rect(center.X - size / 2, center.Y - size / 2, size, size));
    }

    /// <summary>
    /// A rounded body with a tail pointing at Points[2], and the text inside the body.
    /// </summary>
    private UIElement CreateCalloutVisual(AnnotationShape shape, Color color)
    {
        var body = shape.BodyBounds;
        var tail = shape.GetCalloutTail();
        var center = new Point(body.Left + body.Width / 2, body.Top + body.Height / 2);
        var outline = new CombinedGeometry(GeometryCombineMode.Union, new RectangleGeometry(body, 8, 8), CalloutTailGeometry(center, tail, body));
        var canvas = new Canvas();
        canvas.Children.Add(new Path { Data = outline, Fill = new SolidColorBrush(color) });
        var text = CalloutTextBlock(shape, ContrastBrush(color));
        Canvas.SetLeft(text, body.Left);
        Canvas.SetTop(text, body.Top);
        canvas.Children.Add(text);
        return canvas;
    }

    private static Geometry CalloutTailGeometry(Point center, Point tail, Rect body)
    {
        var direction = tail - center;
        if (direction.Length <= 0)
        {
            return Geometry.Empty;
        }

        direction.Normalize();
        var normal = new Vector(-direction.Y, direction.X) * Math.Max(4, Math.Min(body.Width, body.Height) * 0.2);
        var figure = new PathFigure { StartPoint = center + normal, IsClosed = true };
        figure.Segments.Add(new LineSegment(tail, true));
        figure.Segments.Add(new LineSegment(center - normal, true));
        return new PathGeometry([figure]);
    }

    private static TextBlock CalloutTextBlock(AnnotationShape shape, Brush foreground)
    {
        var body = shape.BodyBounds;
        return new TextBlock
        {
            Text = shape.Text,
            FontFamily = new FontFamily(TextFontFamily),
            FontSize = shape.FontSize,
            Foreground = foreground,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            Width = body.Width,
            Height = body.Height,
            Padding = new Thickness(shape.FontSize * 0.4)
        };
    }

    /// <summary>
    /// An arrow whose label sits at its tail, on the side away from the head.
    /// </summary>
    private UIElement CreateTextArrowVisual(AnnotationShape shape, Brush brush, Color color)
    {
        var canvas = new Canvas();
        canvas.Children.Add(StrokePath(shape, brush, false));
        var (label, _) = CreateTextArrowLabel(shape, color);
        canvas.Children.Add(label);
        return canvas;
    }

    private (FrameworkElement Element, Rect Bounds) CreateTextArrowLabel(AnnotationShape shape, Color color)
    {
        var (label, bounds) = CreateTextVisual(shape, color);
        var tail = shape.Points[0];
        var pointsRight = shape.Points.Count > 1 && shape.Points[^1].X >= tail.X;
        var left = pointsRight ? tail.X - bounds.Width - shape.LineWidth * 2 : tail.X + shape.LineWidth * 2;
        var top = tail.Y - bounds.Height / 2;
        Canvas.SetLeft(label, left);
        Canvas.SetTop(label, top);
        return (label, new Rect(left, top, bounds.Width, bounds.Height));
    }

    /// <summary>
    /// Blur and pixelate show the frozen image, softened or coarsened, inside the shape's area.
    /// Without a frozen image (live roles) there is nothing to blur.
    /// </summary>
    private UIElement? CreateBlurVisual(AnnotationShape shape)
    {
        if (_image is null || _imageElement.Visibility != Visibility.Visible)
        {
            return null;
        }

        var area = shape.Mode is DrawMode.Blur or DrawMode.BlurLine
            ? ShapeGeometry(shape).GetWidenedPathGeometry(new Pen(Brushes.Black, StrokeWidth(shape))
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round,
                LineJoin = PenLineJoin.Round
            })
            : ShapeGeometry(shape);
        var image = new Image
        {
            Width = _monitorBounds.Width,
            Height = _monitorBounds.Height,
            Stretch = Stretch.Fill
        };
        if (shape.Mode == DrawMode.Pixelate)
        {
            image.Source = PixelatedImage(Math.Max(2, shape.BlurRadius / 2));
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.NearestNeighbor);
        }
        else
        {
            image.Source = _image;
            image.Effect = new BlurEffect { Radius = shape.BlurRadius, KernelType = KernelType.Gaussian };
        }

        // The clip sits on a parent so the blur is computed from the whole image and its edges
        // stay sharp.
        var container = new Canvas { Clip = area };
        container.Children.Add(image);
        return container;
    }

    private BitmapSource PixelatedImage(double blockSize)
    {
        if (!ReferenceEquals(_pixelatedSource, _image) || _pixelatedImage is null)
        {
            var scaled = new TransformedBitmap(_image, new ScaleTransform(1 / blockSize, 1 / blockSize));
            scaled.Freeze();
            _pixelatedImage = scaled;
            _pixelatedSource = _image;
        }

        return _pixelatedImage;
    }

    /// <summary>
    /// Where the shape shows, in image pixels: what selection marks and hit tests use.
    /// </summary>
    private Rect ShapeBounds(AnnotationShape shape)
    {
        var color = ParseColor(shape.Color);
        switch (shape.Mode)
        {
            case DrawMode.Text:
                return CreateTextVisual(shape, color).Bounds;
            case DrawMode.Counter:
                return CreateCounterVisual(shape, color).Bounds;
            case DrawMode.Callout:
                return shape.BodyBounds;
            case DrawMode.TextArrow:
                var arrow = ShapeGeometry(shape).Bounds;
                arrow.Union(CreateTextArrowLabel(shape, color).Bounds);
                return arrow;
        }

        var bounds = ShapeGeometry(shape).Bounds;
        if (!bounds.IsEmpty)
        {
            bounds.Inflate(StrokeWidth(shape) / 2, StrokeWidth(shape) / 2);
        }

        return bounds;
    }

    private static double StrokeWidth(AnnotationShape shape) => shape.Mode switch
    {
        DrawMode.Highlighter or DrawMode.Highlight => shape.LineWidth * HighlighterWidthFactor,
        DrawMode.Blur or DrawMode.BlurLine => shape.LineWidth * BlurStrokeWidthFactor,
        _ => shape.LineWidth
    };

    private bool HitTest(AnnotationShape shape, Point point)
    {
        var tolerance = 6 / Math.Max(1, _viewZoom);
        switch (shape.Mode)
        {
            case DrawMode.Pen or DrawMode.Highlighter or DrawMode.Highlight or DrawMode.Line or DrawMode.Arrow
                or DrawMode.Rectangle or DrawMode.Ellipse or DrawMode.Blur or DrawMode.BlurLine:
                return ShapeGeometry(shape).StrokeContains(new Pen(Brushes.Black, StrokeWidth(shape) + tolerance * 2), point);
            case DrawMode.Callout:
                return shape.BodyBounds.Contains(point) || CalloutTailGeometry(
                    new Point(shape.BodyBounds.Left + shape.BodyBounds.Width / 2, shape.BodyBounds.Top + shape.BodyBounds.Height / 2),
                    shape.GetCalloutTail(),
                    shape.BodyBounds).FillContains(point);
            case DrawMode.TextArrow:
                return ShapeGeometry(shape).StrokeContains(new Pen(Brushes.Black, shape.LineWidth + tolerance * 2), point) ||
                       CreateTextArrowLabel(shape, ParseColor(shape.Color)).Bounds.Contains(point);
            case DrawMode.Text or DrawMode.Counter:
                var bounds = ShapeBounds(shape);
                bounds.Inflate(tolerance, tolerance);
                return bounds.Contains(point);
            default:
                return ShapeGeometry(shape).FillContains(point, tolerance, ToleranceType.Absolute);
        }
    }

    private void UpdateCursor()
    {
        _viewCanvas.Cursor = _pendingCrop is not null
            ? Cursors.Cross
            : _state.DrawMode switch
            {
                DrawMode.Off or DrawMode.Select => Cursors.Arrow,
                DrawMode.Text => Cursors.IBeam,
                _ => Cursors.Cross
            };
    }
}
