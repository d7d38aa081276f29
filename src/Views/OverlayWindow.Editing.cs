/*
 * Runs the overlay's select mode, in-place text editing and keyboard shortcuts. A mouse press
 * starts a SelectionGesture in BeginSelectionGesture, each move feeds UpdateSelectionGesture, and
 * release ends it in FinishSelectionGesture; the gesture object carries the press point, the
 * original body bounds, the dragged edges and whether an undo snapshot was already taken. Between
 * BeginTextEdit and CommitTextEdit a TextBox and its shape are held in _textEditor and
 * _editedShape, and while they are set the key handler passes only exit and text-size keys to the
 * overlay. Other keys are matched against a lazily built table of catalog ids and actions, with
 * plain Up and Down as the fallback. Update and Finish dereference _selectionGesture with !, so a
 * press must have started a gesture first.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Zoominator.App.Models;
using Catalog = Zoominator.App.Models.KeyboardShortcutCatalog;

namespace Zoominator.App.Views;

/// <summary>
/// Select mode, text editing and the overlay's keys.
/// </summary>
internal sealed partial class OverlayWindow
{
    /// <summary>
    /// Handle side in screen pixels. It is divided by the zoom (at least 1) for drawing and hit
    /// testing, so at zoom 2 a handle is 5 canvas units wide.
    /// </summary>
    private const double HandleSize = 10;
    /// <summary>
    /// Font size change per key press; results are clamped to 8..96, so 95 stepped up gives 96.
    /// </summary>
    private const double TextSizeStep = 2;
    /// <summary>
    /// Colour indices 0..7 read the preset colours, and 8..11 read CustomColors at index minus 8.
    /// This matches the eight preset pairs that come before the four custom pairs in
    /// CreateShortcutActions.
    /// </summary>
    private const int CustomColorOffset = 8;

    /// <summary>
    /// Set together with _editedShape in BeginTextEdit and cleared together in CommitTextEdit; a
    /// non-null value means a text edit is open.
    /// </summary>
    private TextBox? _textEditor;
    private AnnotationShape? _editedShape;
    /// <summary>
    /// Decides on commit whether the shape is added to the state or an existing one is updated.
    /// </summary>
    private bool _editedShapeIsNew;
    /// <summary>
    /// Non-null from a press in select mode until release or CancelGesture.
    /// </summary>
    private SelectionGesture? _selectionGesture;
    /// <summary>
    /// Built on the first key that reaches shortcut matching; the first matching id in list order
    /// wins.
    /// </summary>
    private (string Id, Action Run)[]? _shortcutActions;

    private enum GestureKind
    {
        Move,
        Resize,
        Tail,
        Marquee
    }

    /// <summary>
    /// Uses the shape being edited, otherwise the primary selected shape. Returns false when there
    /// is none or it carries no text, so StepUpDown can fall back to the default font size.
    /// </summary>
    public bool AdjustTextSize(double delta, bool persist)
    {
        var shape = _editedShape ?? _state.GetSelectedShape();
        if (shape is null || !IsTextBearing(shape))
        {
            return false;
        }

        // For example 94 + 2 gives 96, and 8 - 2 stays 8.
        shape.FontSize = Math.Clamp(shape.FontSize + delta, 8, 96);
        // While editing, the live TextBox is resized and the state is not notified here.
        if (_textEditor is not null)
        {
            _textEditor.FontSize = shape.FontSize;
        }
        else
        {
            _state.NotifyShapeChanged();
        }

        // Persisting also makes the new size the state's font size for later text.
        if (persist)
        {
            _state.SetFontSize(shape.FontSize);
        }

        return true;
    }

    private void BeginSelectionGesture(Point point, int clickCount)
    {
        // Takes the last shape in the list that hit-tests; when shapes are hidden nothing can be
        // hit.
        var hit = _state.ShapesVisible ? _state.Shapes.LastOrDefault(shape => HitTest(shape, point)) : null;
        // A double click only opens a text edit on a text-bearing, non-counter shape. It never
        // starts a drag gesture.
        if (clickCount == 2)
        {
            if (hit is not null && IsTextBearing(hit) && hit.Mode != DrawMode.Counter)
            {
                BeginTextEdit(hit, isNew: false);
            }

            return;
        }

        // Handles of the primary shape are checked before ordinary hits, so a handle lying over
        // another shape still resizes or moves the tail.
        var primary = _state.GetSelectedShape();
        if (primary is not null && HandleAt(primary, point) is { } handle)
        {
            _selectionGesture = new SelectionGesture(handle.Kind, point, primary.BodyBounds, handle.Edges);
            return;
        }

        var addToSelection = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        // On empty space the selection is cleared unless Ctrl is held, and a marquee starts; its
        // bounds and edges are unused.
        if (hit is null)
        {
            if (!addToSelection)
            {
                _state.SelectShape(null);
            }

            _selectionGesture = new SelectionGesture(GestureKind.Marquee, point, Rect.Empty, default);
            return;
        }

        if (addToSelection)
        {
            // Ctrl-click toggles without dragging: with {a, b} selected, clicking b leaves {a},
            // and clicking c gives {a, b, c}.
            var selected = _state.SelectedShapeIds.ToHashSet();
            if (!selected.Remove(hit.Id))
            {
                selected.Add(hit.Id);
            }

            _state.SelectShapes(selected);
            return;
        }

        // Clicking an already selected shape keeps the multi-selection, so the Move drag carries
        // every selected shape.
        if (!hit.Selected)
        {
            _state.SelectShape(hit.Id);
        }

        _selectionGesture = new SelectionGesture(GestureKind.Move, point, Rect.Empty, default);
    }

    private void UpdateSelectionGesture(Point point)
    {
        var gesture = _selectionGesture!;
        if (gesture.Kind == GestureKind.Marquee)
        {
            // A marquee only redraws its rectangle; shapes stay unchanged and no undo snapshot is
            // taken.
            RenderSelection(new Rect(gesture.Start, point));
            return;
        }

        if (!gesture.UndoCaptured)
        {
            // One undo step for the whole drag, taken before the first change.
            _state.CaptureUndoSnapshot();
            gesture.UndoCaptured = true;
        }

        switch (gesture.Kind)
        {
            case GestureKind.Move:
                // Move applies the step since the previous point, while Resize recomputes from the
                // press point and the original bounds on every update.
                var delta = point - gesture.Last;
                foreach (var shape in _state.GetSelectedShapes())
                {
                    shape.Move(delta);
                }

                break;
            case GestureKind.Resize:
                // Only the edges the handle owns move. Dragging the right-middle handle of
                // (10,10)-(50,30) by (+20,+5) gives right 70, with top and bottom kept.
                var offset = point - gesture.Start;
                var bounds = gesture.OriginalBounds;
                var left = bounds.Left + (gesture.Edges.Left ? offset.X : 0);
                var right = bounds.Right + (gesture.Edges.Right ? offset.X : 0);
                var top = bounds.Top + (gesture.Edges.Top ? offset.Y : 0);
                var bottom = bounds.Bottom + (gesture.Edges.Bottom ? offset.Y : 0);
                // Rect from two points spans both points, so dragging an edge past the opposite
                // edge flips the body instead of making a negative size.
                _state.GetSelectedShape()?.ResizeBodyTo(new Rect(new Point(left, top), new Point(right, bottom)));
                break;
            case GestureKind.Tail:
                // The callout tail simply follows the pointer.
                _state.GetSelectedShape()?.SetCalloutTail(point);
                break;
        }

        // Recorded after applying, so the next Move delta starts here.
        gesture.Last = point;
        _state.NotifyShapeChanged();
    }

    private void FinishSelectionGesture(Point point)
    {
        var gesture = _selectionGesture!;
        // Cleared first; Move, Resize and Tail changes were already applied during updates, so
        // they need nothing more here.
        _selectionGesture = null;
        if (gesture.Kind != GestureKind.Marquee)
        {
            return;
        }

        var area = new Rect(gesture.Start, point);
        // A click on empty space is no marquee: it only cleared the selection.
        if (area.Width < 2 && area.Height < 2 || !_state.ShapesVisible)
        {
            // When shapes are hidden nothing is selected either; the redraw only removes the
            // marquee rectangle.
            RenderSelection();
            return;
        }

        // Intersection, not containment, so a shape only partly inside the area is selected.
        var ids = _state.Shapes.Where(shape => ShapeBounds(shape).IntersectsWith(area)).Select(shape => shape.Id);
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            // With Ctrl the marquee adds to the current selection; an id can then appear twice in
            // the list.
            ids = ids.Concat(_state.SelectedShapeIds);
        }

        _state.SelectShapes(ids.ToList());
        RenderSelection();
    }

    private void CancelGesture()
    {
        // Resets both selection gestures and stroke drawing, discards any preview and pending
        // erase ids, and releases the mouse capture.
        _selectionGesture = null;
        _strokeMode = null;
        _previewCanvas.Children.Clear();
        _erasedShapeIds.Clear();
        _viewCanvas.ReleaseMouseCapture();
    }

    /// <summary>
    /// Marks the selected shapes; in select mode the primary one also gets its resize handles and,
    /// for a callout, the tail handle. Sizes are divided by the zoom so they look the same at any
    /// zoom.
    /// </summary>
    private void RenderSelection(Rect? marquee = null)
    {
        // The whole layer is rebuilt on each call.
        _selectionCanvas.Children.Clear();
        // Zooms below 1 count as 1, so marks are never drawn larger than their pixel size; at zoom
        // 4 a handle is 2.5 units wide.
        var scale = Math.Max(1, _viewZoom);
        if (_state.ShapesVisible)
        {
            // The shape being edited is skipped so no dashed frame is drawn around the TextBox.
            foreach (var shape in _state.Shapes.Where(shape => shape.Selected && !ReferenceEquals(shape, _editedShape)))
            {
                AddSelectionRectangle(ShapeBounds(shape), scale);
            }
        }

        if (marquee is { } area)
        {
            AddSelectionRectangle(area, scale);
        }

        // Handles appear only in Select mode with a visible primary shape.
        if (_state.DrawMode != DrawMode.Select || _state.GetSelectedShape() is not { } primary || !_state.ShapesVisible)
        {
            return;
        }

        foreach (var (kind, edges, center) in Handles(primary))
        {
            var size = HandleSize / scale;
            // The tail handle is orange to set it apart from the white resize handles.
            var handle = new System.Windows.Shapes.Rectangle
            {
                Width = size,
                Height = size,
                Fill = kind == GestureKind.Tail ? Brushes.Orange : Brushes.White,
                Stroke = Brushes.Black,
                StrokeThickness = 1 / scale
            };
            // Placed so the square is centred on the handle point.
            Canvas.SetLeft(handle, center.X - size / 2);
            Canvas.SetTop(handle, center.Y - size / 2);
            _selectionCanvas.Children.Add(handle);
        }
    }

    private void AddSelectionRectangle(Rect bounds, double scale)
    {
        // Empty bounds, such as from a shape with no extent, draw nothing.
        if (bounds.IsEmpty)
        {
            return;
        }

        // Padding of 4 screen pixels keeps the dashed frame off the shape's outline.
        bounds.Inflate(4 / scale, 4 / scale);
        var mark = new System.Windows.Shapes.Rectangle
        {
            Width = bounds.Width,
            Height = bounds.Height,
            Stroke = Brushes.DeepSkyBlue,
            StrokeThickness = 1.5 / scale,
            StrokeDashArray = [4, 3]
        };
        Canvas.SetLeft(mark, bounds.Left);
        Canvas.SetTop(mark, bounds.Top);
        _selectionCanvas.Children.Add(mark);
    }

    /// <summary>
    /// Eight handles around the body of a shape that has one (not text or counters), plus the tail
    /// of a callout.
    /// </summary>
    private IEnumerable<(GestureKind Kind, Edges Edges, Point Center)> Handles(AnnotationShape shape)
    {
        var body = shape.BodyBounds;
        // Bodies with no width or height get no resize handles, nor do text and counters.
        if (!body.IsEmpty && body.Width > 0 && body.Height > 0 && shape.Mode is not (DrawMode.Text or DrawMode.Counter))
        {
            // Loops true, false and null over top and left give a 3 by 3 grid minus the centre.
            // For instance top true and left null is the top-middle handle with Edges(false,
            // false, true, false), which moves only the top edge.
            foreach (var top in new[] { true, false, (bool?)null })
            {
                foreach (var left in new[] { true, false, (bool?)null })
                {
                    if (top is null && left is null)
                    {
                        continue;
                    }

                    var x = left switch { true => body.Left, false => body.Right, null => body.Left + body.Width / 2 };
                    var y = top switch { true => body.Top, false => body.Bottom, null => body.Top + body.Height / 2 };
                    yield return (GestureKind.Resize, new Edges(left == true, left == false, top == true, top == false), new Point(x, y));
                }
            }
        }

        // The tail handle comes after the resize handles.
        if (shape.Mode == DrawMode.Callout)
        {
            yield return (GestureKind.Tail, default, shape.GetCalloutTail());
        }
    }

    private (GestureKind Kind, Edges Edges)? HandleAt(AnnotationShape shape, Point point)
    {
        // Reach is the full HandleSize per side while the drawn square extends half that, so the
        // clickable area is twice the visible width. The first handle in Handles order that is in
        // reach wins.
        var reach = HandleSize / Math.Max(1, _viewZoom);
        foreach (var (kind, edges, center) in Handles(shape))
        {
            if (Math.Abs(point.X - center.X) <= reach && Math.Abs(point.Y - center.Y) <= reach)
            {
                return (kind, edges);
            }
        }

        return null;
    }

    /// <summary>
    /// Edits the text of a shape in place. A new shape is stored only when the edit is committed.
    /// </summary>
    private void BeginTextEdit(AnnotationShape shape, bool isNew)
    {
        // Any open edit is committed first, so only one editor exists at a time.
        CommitTextEdit();
        _editedShape = shape;
        _editedShapeIsNew = isNew;
        var color = ParseColor(shape.Color);
        var editor = new TextBox
        {
            Text = shape.Text,
            FontFamily = new FontFamily(TextFontFamily),
            FontSize = shape.FontSize,
            AcceptsReturn = true,
            MinWidth = shape.FontSize,
            BorderThickness = new Thickness(1),
            BorderBrush = Brushes.DeepSkyBlue,
            Padding = new Thickness(0)
        };
        switch (shape.Mode)
        {
            case DrawMode.Callout:
                var body = shape.BodyBounds;
                // A callout editor is at least two font sizes wide and wraps and centres its text
                // within the body.
                editor.Width = Math.Max(body.Width, shape.FontSize * 2);
                editor.TextWrapping = TextWrapping.Wrap;
                editor.TextAlignment = TextAlignment.Center;
                // The callout's colour fills the editor, and the text uses its contrast brush.
                editor.Foreground = ContrastBrush(color);
                editor.Background = new SolidColorBrush(color);
                Canvas.SetLeft(editor, body.Left);
                Canvas.SetTop(editor, body.Top);
                break;
            case DrawMode.TextArrow:
                editor.Foreground = new SolidColorBrush(color);
                editor.Background = Brushes.Transparent;
                var tail = shape.Points[0];
                Canvas.SetLeft(editor, tail.X);
                // The editor's top sits one font size above the arrow's first point.
                Canvas.SetTop(editor, tail.Y - shape.FontSize);
                // The arrow shows while its label is typed.
                _previewCanvas.Children.Add(StrokePath(shape, editor.Foreground, false));
                break;
            default:
                editor.Foreground = new SolidColorBrush(color);
                // Text with a background shows the contrast brush behind text in the shape's
                // colour.
                editor.Background = shape.HasTextBackground ? ContrastBrush(color) : Brushes.Transparent;
                editor.TextAlignment = shape.TextAlignment;
                var anchor = shape.Points[0];
                Canvas.SetLeft(editor, anchor.X);
                Canvas.SetTop(editor, anchor.Y);
                // The left edge is reset after every size change so the right edge stays at the
                // anchor.
                if (shape.TextAlignment == TextAlignment.Right)
                {
                    // Right-aligned text grows to the left of its anchor.
                    editor.SizeChanged += (_, _) => Canvas.SetLeft(editor, anchor.X - editor.ActualWidth);
                }

                break;
        }

        // The caret takes the text colour, so it stays visible on a coloured callout.
        editor.CaretBrush = editor.Foreground;
        _textEditor = editor;
        _contentCanvas.Children.Add(editor);
        RenderShapes();
        // SelectAll makes the first keystroke replace existing text.
        editor.Focus();
        Keyboard.Focus(editor);
        editor.SelectAll();
    }

    private void CommitTextEdit()
    {
        // Does nothing when no edit is open, so BeginTextEdit and the Escape path can call it
        // unconditionally.
        if (_textEditor is not { } editor || _editedShape is not { } shape)
        {
            return;
        }

        var text = editor.Text;
        // The fields are cleared before the state is changed, so the edited shape is no longer
        // treated as being edited.
        _textEditor = null;
        _editedShape = null;
        _contentCanvas.Children.Remove(editor);
        // This also removes the text arrow preview added in BeginTextEdit.
        _previewCanvas.Children.Clear();
        // Whitespace-only text counts as empty.
        var empty = string.IsNullOrWhiteSpace(text);
        if (_editedShapeIsNew)
        {
            // Empty text is no shape; a callout or text arrow still has its outline.
            if (!empty || shape.Mode != DrawMode.Text)
            {
                // A new empty callout or text arrow is stored with its whitespace text.
                shape.Text = text;
                _state.AddShape(shape);
            }
        }
        else if (empty && shape.Mode == DrawMode.Text)
        {
            // DeleteSelectedShape acts on the selection, so the emptied text shape is selected
            // first; this replaces any other selection.
            _state.SelectShape(shape.Id);
            _state.DeleteSelectedShape();
        }
        else if (text != shape.Text)
        {
            // The snapshot is taken before the change, so undo restores the old text. Unchanged
            // text takes no undo step.
            _state.CaptureUndoSnapshot();
            shape.Text = text;
            _state.NotifyShapeChanged();
        }

        RenderShapes();
        // Focus returns to the window so its key handler receives the following keys.
        Keyboard.Focus(this);
    }

    private void OnOverlayPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Alt combinations arrive as Key.System and IME input as ImeProcessed; the real key is
        // read from those.
        var key = e.Key switch
        {
            Key.System => e.SystemKey,
            Key.ImeProcessed => e.ImeProcessedKey,
            _ => e.Key
        };
        var modifiers = Keyboard.Modifiers;
        if (_textEditor is not null)
        {
            // While typing only these reach the overlay; every other key is text.
            if (key == Key.Escape || Catalog.Matches(_state, Catalog.ExitOverlay, key, modifiers))
            {
                // Escape or the exit shortcut only closes the edit, not the overlay.
                CommitTextEdit();
                e.Handled = true;
            }
            else if (Catalog.Matches(_state, Catalog.IncreaseTextSize, key, modifiers))
            {
                // Handled only when a text-bearing shape was resized; otherwise the key reaches
                // the TextBox.
                e.Handled = AdjustTextSize(TextSizeStep, persist: true);
            }
            else if (Catalog.Matches(_state, Catalog.DecreaseTextSize, key, modifiers))
            {
                e.Handled = AdjustTextSize(-TextSizeStep, persist: true);
            }

            return;
        }

        // Live zoom's window shows annotations only; the keyboard belongs to the magnified app.
        if (_role is OverlayRole.None or OverlayRole.LiveZoomToolbar)
        {
            return;
        }

        // Plain Up and Down are tried only after no catalog shortcut matched.
        _shortcutActions ??= CreateShortcutActions();
        foreach (var (id, run) in _shortcutActions)
        {
            if (Catalog.Matches(_state, id, key, modifiers))
            {
                run();
                e.Handled = true;
                return;
            }
        }

        // The pattern reads as key is (Up or Down), and it applies only with no modifiers.
        if (modifiers == ModifierKeys.None && key is Key.Up or Key.Down)
        {
            StepUpDown(key == Key.Up ? 1 : -1);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Each id of the catalog's overlay, drawing, selection and text sections with what its label
    /// says. Matched through the catalog, so a rebound shortcut is the one that works.
    /// </summary>
    private (string Id, Action Run)[] CreateShortcutActions()
    {
        // Each pair's position is the colour index passed to SetPenColor.
        var colorKeys = new[]
        {
            (Catalog.RedPen, Catalog.RedHighlighter), (Catalog.GreenPen, Catalog.GreenHighlighter),
            (Catalog.BluePen, Catalog.BlueHighlighter), (Catalog.OrangePen, Catalog.OrangeHighlighter),
            (Catalog.YellowPen, Catalog.YellowHighlighter), (Catalog.PurplePen, Catalog.PurpleHighlighter),
            (Catalog.CyanPen, Catalog.CyanHighlighter), (Catalog.MagentaPen, Catalog.MagentaHighlighter),
            (Catalog.CustomPen1, Catalog.CustomHighlighter1), (Catalog.CustomPen2, Catalog.CustomHighlighter2),
            (Catalog.CustomPen3, Catalog.CustomHighlighter3), (Catalog.CustomPen4, Catalog.CustomHighlighter4)
        };
        // List order sets precedence when two ids match the same key; Delete and Backspace share
        // one action.
        var actions = new List<(string Id, Action Run)>
        {
            (Catalog.Overview, () => ShortcutKeysDialog.ShowFor(this, _state)),
            (Catalog.ExitOverlay, RequestEscape),
            (Catalog.Draw, EnterDrawMode),
            (Catalog.CenterCursor, CenterCursor),
            (Catalog.SelectionMode, () =>
            {
                // The selection key toggles between select and draw mode.
                if (_state.DrawMode == DrawMode.Select)
                {
                    EnterDrawMode();
                }
                else
                {
                    EnterSelectMode();
                }
            }),
            (Catalog.ClickThrough, () => ToggleClickThroughRequested?.Invoke(this, EventArgs.Empty)),
            (Catalog.ToggleSnapToGrid, () => _state.SetSnapToGrid(!_state.SnapToGrid)),
            (Catalog.Copy, CopySnapshotToClipboard),
            (Catalog.CopyCrop, BeginCopySnapshotCrop),
            (Catalog.Save, SaveSnapshot),
            (Catalog.SaveCrop, BeginSaveSnapshotCrop),
            (Catalog.Blur, () => SetBlurMode(strong: false)),
            (Catalog.StrongerBlur, () => SetBlurMode(strong: true)),
            (Catalog.Undo, () => _state.Undo()),
            (Catalog.Redo, () => _state.Redo()),
            (Catalog.Text, () => SetTextMode(TextAlignment.Left, background: false)),
            (Catalog.RightText, () => SetTextMode(TextAlignment.Right, background: false)),
            (Catalog.TextBackground, () => SetTextMode(TextAlignment.Left, background: true)),
            (Catalog.RightTextBackground, () => SetTextMode(TextAlignment.Right, background: true)),
            (Catalog.Counter, () => _state.SetDrawMode(DrawMode.Counter)),
            (Catalog.Callout, () => _state.SetDrawMode(DrawMode.Callout)),
            (Catalog.Whiteboard, () => RenderBoardMode(DrawMode.BoardWhiteboard)),
            (Catalog.Blackboard, () => RenderBoardMode(DrawMode.BoardBlackboard)),
            (Catalog.IncreaseLineWidth, () => _state.AdjustLineWidth(1)),
            (Catalog.DecreaseLineWidth, () => _state.AdjustLineWidth(-1)),
            (Catalog.EraseAll, _state.ClearShapes),
            (Catalog.DeleteSelection, _state.DeleteSelectedShape),
            (Catalog.BackspaceSelection, _state.DeleteSelectedShape),
            (Catalog.SelectAll, () =>
            {
                EnterSelectMode();
                _state.SelectAllShapes();
            }),
            (Catalog.EditText, () =>
            {
                // Counters are excluded here as they are for double click.
                if (_state.GetSelectedShape() is { Mode: DrawMode.Text or DrawMode.TextArrow or DrawMode.Callout } shape)
                {
                    BeginTextEdit(shape, isNew: false);
                }
            }),
            (Catalog.IncreaseTextSize, () => AdjustTextSize(TextSizeStep, persist: true)),
            (Catalog.DecreaseTextSize, () => AdjustTextSize(-TextSizeStep, persist: true))
        };
        for (var index = 0; index < colorKeys.Length; index++)
        {
            // A for loop has one shared variable, so capturing index directly would make every
            // action use 12 and read past the colour lists.
            var colorIndex = index;
            actions.Add((colorKeys[index].Item1, () => SetPenColor(colorIndex, highlighter: false)));
            actions.Add((colorKeys[index].Item2, () => SetPenColor(colorIndex, highlighter: true)));
        }

        return actions.ToArray();
    }

    /// <summary>
    /// Colours come in the preset order of the state's colour choices, then the four custom ones.
    /// The pen keys leave the highlighter and the tools that draw no colour.
    /// </summary>
    private void SetPenColor(int index, bool highlighter)
    {
        // Index 3 reads AvailableColors[3]; index 10 reads CustomColors[2].
        var color = index < CustomColorOffset
            ? _state.GetStatus().AvailableColors[index]
            : _state.CustomColors[index - CustomColorOffset];
        _state.SetDrawColor(color);
        // A highlighter key sets both the colour and the highlighter mode.
        if (highlighter)
        {
            _state.SetDrawMode(DrawMode.Highlighter);
            return;
        }

        // A remembered highlighter style in _drawStyle becomes Pen.
        if (_drawStyle == DrawMode.Highlighter)
        {
            _drawStyle = DrawMode.Pen;
        }

        // Only these modes switch to Pen; other drawing tools keep their mode and just take the
        // colour.
        if (_state.DrawMode is DrawMode.Highlighter or DrawMode.Highlight or DrawMode.Off or DrawMode.Select or DrawMode.Eraser ||
            IsBlurMode(_state.DrawMode))
        {
            _state.SetDrawMode(DrawMode.Pen);
        }
    }

    private void SetBlurMode(bool strong)
    {
        // The strength is stored before the mode switch.
        _strongBlur = strong;
        _state.SetDrawMode(DrawMode.Blur);
    }

    private void SetTextMode(TextAlignment alignment, bool background)
    {
        // Alignment and background are stored before the mode switch.
        _textAlignment = alignment;
        _textBackground = background;
        _state.SetDrawMode(DrawMode.Text);
    }

    /// <summary>
    /// Up and Down: zoom in the zoom view, text size with text tools, line width otherwise.
    /// </summary>
    private void StepUpDown(int direction)
    {
        if (_state.DrawMode == DrawMode.Off)
        {
            // With drawing off, Up zooms in and Down zooms out.
            AdjustZoom(direction);
        }
        else if (_state.DrawMode is DrawMode.Text or DrawMode.Callout or DrawMode.TextArrow or DrawMode.Counter or DrawMode.Select)
        {
            // An edited or selected text shape is resized. Otherwise text tools change the default
            // font size, and Select mode does nothing.
            if (!AdjustTextSize(TextSizeStep * direction, persist: true) && _state.DrawMode != DrawMode.Select)
            {
                _state.AdjustFontSize(TextSizeStep * direction);
            }
        }
        else
        {
            // Every other tool changes line width by one per press.
            _state.AdjustLineWidth(direction);
        }
    }

    /// <summary>
    /// The sides of the body a resize handle moves; default (all false) is used for move, tail and
    /// marquee.
    /// </summary>
    private readonly record struct Edges(bool Left, bool Right, bool Top, bool Bottom);

    /// <summary>
    /// Only Last and UndoCaptured change during a drag.
    /// </summary>
    private sealed class SelectionGesture(GestureKind kind, Point start, Rect originalBounds, Edges edges)
    {
        public GestureKind Kind { get; } = kind;

        public Point Start { get; } = start;

        public Rect OriginalBounds { get; } = originalBounds;

        public Edges Edges { get; } = edges;

        /// <summary>
        /// Starts at the press point so the first Move step is measured from there.
        /// </summary>
        public Point Last { get; set; } = start;

        /// <summary>
        /// Set after the first update takes a snapshot, so a drag yields one undo step.
        /// </summary>
        public bool UndoCaptured { get; set; }
    }
}
