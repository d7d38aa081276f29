/*
 * Holds the app's zoom, drawing, color, shortcut and annotation state behind one lock, and getters
 * and mutators take _gate around every read or write. Most mutators change fields inside the lock
 * and raise Changed only after releasing it, so listeners re-read the new values through the
 * getters or GetStatus. Values are normalized on the way in: sizes and delays are rounded and
 * clamped, and shortcuts are parsed and kept only when they differ from the catalog default.
 * Shapes carry a primary selected id plus a selected-id set, which ApplySelectionLocked reconciles
 * after every shape or selection change. Adding, deleting and clearing shapes push cloned
 * snapshots for Undo and Redo.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zoominator.App.Models;

public sealed partial class ZoominatorState
{
    /// <summary>
    /// Fixed palette that GetStatus puts ahead of the custom colors when it builds the color
    /// choices.
    /// </summary>
    private static readonly string[] PresetColors =
    [
        "#FFFF3B30",
        "#FF34C759",
        "#FF007AFF",
        "#FFFF9500",
        "#FFFFD60A",
        "#FFAF52DE",
        "#FF32ADE6",
        "#FFFF2D55"
    ];

    /// <summary>
    /// Guards every field below; the private helpers whose names end in Locked expect the caller to
    /// already hold it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Kept in insertion order; GetSelectedShapes and the Selected flags follow this order.
    /// </summary>
    private readonly List<AnnotationShape> _shapes = [];
    /// <summary>
    /// Every selected shape id, while _selectedShapeId names the primary one; ApplySelectionLocked
    /// keeps the primary inside this set and the set inside _shapes.
    /// </summary>
    private readonly HashSet<Guid> _selectedShapeIds = [];
    /// <summary>
    /// Each entry is a full cloned copy of the shapes and selection taken before an edit, not a
    /// diff.
    /// </summary>
    private readonly Stack<ShapeSnapshot> _undoStack = new();
    private readonly Stack<ShapeSnapshot> _redoStack = new();
    private bool _enabled;
    private bool _liveZoom;
    private bool _shapesVisible = true;
    private bool _toolbarVisible = true;
    private bool _hideUiFromCapture = true;
    private bool _clickThrough;
    private double _zoomFactor = 2;
    private DrawMode _drawMode;
    /// <summary>
    /// Starts as Pen so there is a remembered mode before any persistent mode has been chosen.
    /// </summary>
    private DrawMode _lastDrawMode = DrawMode.Pen;
    private string _drawColor = "#FF2F80ED";
    /// <summary>
    /// Exactly four slots; SetCustomColor and SetCustomColors only overwrite them, so the count
    /// never changes.
    /// </summary>
    private readonly string[] _customColors = ["#FFFF3B30", "#FF34C759", "#FF007AFF", "#FFFFD60A"];
    private double _lineWidth = 5;
    private double _fontSize = 24;
    private double _laserFadeDelaySeconds = 3.8;
    private bool _smoothImage = true;
    private bool _animateZoom = true;
    private bool _telescopeZoomOut = true;
    private bool _snapToGrid = true;
    private CropAspectRatio _cropAspectRatio;
    private double _toolbarHorizontalOffset;
    /// <summary>
    /// Holds only overrides that differ from KeyboardShortcutCatalog defaults, keyed
    /// case-insensitively; a missing id means the default applies.
    /// </summary>
    private readonly Dictionary<string, string> _keyboardShortcuts = new(StringComparer.OrdinalIgnoreCase);
    private bool _drawArrowsFromStart;
    private bool _launchOnStartup;
    private Guid? _selectedShapeId;

    public event EventHandler? Changed;

    public bool Enabled
    {
        get
        {
            lock (_gate)
            {
                return _enabled;
            }
        }
    }

    public bool LiveZoom
    {
        get
        {
            lock (_gate)
            {
                return _liveZoom;
            }
        }
    }

    public bool ShapesVisible
    {
        get
        {
            lock (_gate)
            {
                return _shapesVisible;
            }
        }
    }

    public bool ToolbarVisible
    {
        get
        {
            lock (_gate)
            {
                return _toolbarVisible;
            }
        }
    }

    public bool HideUiFromCapture
    {
        get
        {
            lock (_gate)
            {
                return _hideUiFromCapture;
            }
        }
    }

    public bool ClickThrough
    {
        get
        {
            lock (_gate)
            {
                return _clickThrough;
            }
        }
    }

    public double ZoomFactor
    {
        get
        {
            lock (_gate)
            {
                return _zoomFactor;
            }
        }
    }

    public DrawMode DrawMode
    {
        get
        {
            lock (_gate)
            {
                return _drawMode;
            }
        }
    }

    public DrawMode LastDrawMode
    {
        get
        {
            lock (_gate)
            {
                return _lastDrawMode;
            }
        }
    }

    public string DrawColor
    {
        get
        {
            lock (_gate)
            {
                return _drawColor;
            }
        }
    }

    /// <summary>
    /// Returns a copy so callers cannot write into the four-slot array.
    /// </summary>
    public IReadOnlyList<string> CustomColors
    {
        get
        {
            lock (_gate)
            {
                return _customColors.ToArray();
            }
        }
    }

    public double LineWidth
    {
        get
        {
            lock (_gate)
            {
                return _lineWidth;
            }
        }
    }

    public double FontSize
    {
        get
        {
            lock (_gate)
            {
                return _fontSize;
            }
        }
    }

    public double LaserFadeDelaySeconds
    {
        get
        {
            lock (_gate)
            {
                return _laserFadeDelaySeconds;
            }
        }
    }

    public bool SmoothImage
    {
        get
        {
            lock (_gate)
            {
                return _smoothImage;
            }
        }
    }

    public bool AnimateZoom
    {
        get
        {
            lock (_gate)
            {
                return _animateZoom;
            }
        }
    }

    public bool TelescopeZoomOut
    {
        get
        {
            lock (_gate)
            {
                return _telescopeZoomOut;
            }
        }
    }

    public bool SnapToGrid
    {
        get
        {
            lock (_gate)
            {
                return _snapToGrid;
            }
        }
    }

    public CropAspectRatio CropAspectRatio
    {
        get
        {
            lock (_gate)
            {
                return _cropAspectRatio;
            }
        }
    }

    public double ToolbarHorizontalOffset
    {
        get
        {
            lock (_gate)
            {
                return _toolbarHorizontalOffset;
            }
        }
    }

    /// <summary>
    /// Falls back to the catalog default for "zoom" when no override is stored; the next three
    /// properties do the same for their ids.
    /// </summary>
    public string ZoomShortcut
    {
        get
        {
            lock (_gate)
            {
                return GetKeyboardShortcutLocked("zoom");
            }
        }
    }

    public string LiveZoomShortcut
    {
        get
        {
            lock (_gate)
            {
                return GetKeyboardShortcutLocked("live-zoom");
            }
        }
    }

    public string DrawShortcut
    {
        get
        {
            lock (_gate)
            {
                return GetKeyboardShortcutLocked("draw");
            }
        }
    }

    public string LiveDrawShortcut
    {
        get
        {
            lock (_gate)
            {
                return GetKeyboardShortcutLocked("live-draw");
            }
        }
    }

    /// <summary>
    /// Copy of the overrides only, so ids still on their default are absent here even though
    /// GetKeyboardShortcut returns a value for them.
    /// </summary>
    public IReadOnlyDictionary<string, string> KeyboardShortcuts
    {
        get
        {
            lock (_gate)
            {
                return new Dictionary<string, string>(_keyboardShortcuts, StringComparer.OrdinalIgnoreCase);
            }
        }
    }

    public bool DrawArrowsFromStart
    {
        get
        {
            lock (_gate)
            {
                return _drawArrowsFromStart;
            }
        }
    }

    public bool LaunchOnStartup
    {
        get
        {
            lock (_gate)
            {
                return _launchOnStartup;
            }
        }
    }

    public Guid? SelectedShapeId
    {
        get
        {
            lock (_gate)
            {
                return _selectedShapeId;
            }
        }
    }

    /// <summary>
    /// Returns a new set, so later selection changes do not show through to the caller.
    /// </summary>
    public IReadOnlySet<Guid> SelectedShapeIds
    {
        get
        {
            lock (_gate)
            {
                return _selectedShapeIds.ToHashSet();
            }
        }
    }

    /// <summary>
    /// New list each call, but it holds the same shape objects as the state, so edits to them
    /// change the live shapes.
    /// </summary>
    public IReadOnlyList<AnnotationShape> Shapes
    {
        get
        {
            lock (_gate)
            {
                return _shapes.ToList();
            }
        }
    }

    public ZoominatorStatus GetStatus()
    {
        lock (_gate)
        {
            // Zoom counts as active only when enabled, not in live zoom, not click-through, and
            // magnifying; with everything enabled but a factor of 1 it is false.
            var zoomActive = _enabled && !_liveZoom && !_clickThrough && _zoomFactor > 1;
            var customColors = _customColors.ToArray();
            // Distinct keeps the first spelling of each color ignoring case, so presets come first
            // and custom colors already in the palette are dropped; with the default custom
            // colors, which all appear in the palette, the result is just the eight presets.
            var colorChoices = PresetColors
                .Concat(customColors)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            return new ZoominatorStatus(
                _enabled,
                zoomActive,
                _liveZoom,
                false,
                _zoomFactor,
                _drawMode,
                _lastDrawMode,
                _drawColor,
                colorChoices,
                customColors,
                _lineWidth,
                _fontSize,
                _laserFadeDelaySeconds,
                _smoothImage,
                _animateZoom,
                _telescopeZoomOut,
                _snapToGrid,
                _snapToGrid,
                _shapesVisible,
                _toolbarVisible,
                _hideUiFromCapture,
                _clickThrough,
                _shapes.Count,
                _selectedShapeId,
                DrawMode.Pen,
                DrawMode.Pen);
        }
    }

    /// <summary>
    /// Turning off also clears click-through and live zoom, so together with SetClickThrough these
    /// setters never leave click-through on while disabled.
    /// </summary>
    public void SetEnabled(bool enabled)
    {
        lock (_gate)
        {
            _enabled = enabled;
            if (!enabled)
            {
                _clickThrough = false;
                _liveZoom = false;
            }
        }

        OnChanged();
    }

    public void SetLiveZoom(bool liveZoom)
    {
        lock (_gate)
        {
            _liveZoom = liveZoom;
        }
        OnChanged();
    }

    /// <summary>
    /// Reads Enabled and sets it in two separate lock sections, then goes through SetEnabled so
    /// disabling still clears click-through and live zoom.
    /// </summary>
    public void ToggleEnabled()
    {
        SetEnabled(!Enabled);
    }

    public void SetZoom(double zoomFactor)
    {
        lock (_gate)
        {
            _zoomFactor = ZoomMath.NormalizeZoom(zoomFactor);
        }
        OnChanged();
    }

    /// <summary>
    /// Steps from the current factor with ZoomMath, and the result passes through SetZoom's
    /// normalization before it is stored.
    /// </summary>
    public void ZoomIn()
    {
        SetZoom(ZoomMath.ZoomIn(ZoomFactor));
    }

    public void ZoomOut()
    {
        SetZoom(ZoomMath.ZoomOut(ZoomFactor));
    }

    /// <summary>
    /// The current mode is always stored, but only persistent modes update the remembered one;
    /// SetDrawMode(Pixelate) leaves the mode as Pixelate and the last mode as Blur, while
    /// SetDrawMode(Text) keeps the last mode unchanged.
    /// </summary>
    public void SetDrawMode(DrawMode mode)
    {
        lock (_gate)
        {
            _drawMode = mode;
            if (IsPersistentDrawMode(mode))
            {
                _lastDrawMode = NormalizePersistentDrawMode(mode);
            }
        }
        OnChanged();
    }

    public void SetLastDrawMode(DrawMode mode)
    {
        // Non-persistent modes return before the lock and raise no Changed event.
        if (!IsPersistentDrawMode(mode))
        {
            return;
        }

        lock (_gate)
        {
            _lastDrawMode = NormalizePersistentDrawMode(mode);
        }
        OnChanged();
    }

    public void SetDrawColor(string color)
    {
        lock (_gate)
        {
            _drawColor = NormalizeColor(color);
        }
        OnChanged();
    }

    public void SetCustomColor(int index, string color)
    {
        // Checked before taking the lock, so a bad index throws with nothing stored and no event
        // raised.
        if (index is < 0 or >= 4)
        {
            throw new ArgumentOutOfRangeException(nameof(index), "Custom color index must be 0 through 3.");
        }

        lock (_gate)
        {
            _customColors[index] = NormalizeColor(color);
        }

        OnChanged();
    }

    public void SetCustomColors(IReadOnlyList<string> colors)
    {
        // Normalizes outside the lock; only the first four entries count, so five colors fill all
        // slots and the fifth is ignored.
        var normalized = colors
            .Take(4)
            .Select(NormalizeColor)
            .ToArray();

        lock (_gate)
        {
            // A shorter list only overwrites the leading slots: two colors replace slots 0 and 1,
            // and slots 2 and 3 keep their colors. An empty list changes nothing but still raises
            // Changed.
            for (var index = 0; index < normalized.Length; index++)
            {
                _customColors[index] = normalized[index];
            }
        }

        OnChanged();
    }

    public void SetLineWidth(double lineWidth)
    {
        lock (_gate)
        {
            // Rounds to one decimal before clamping to 1..80: 5.26 becomes 5.3 and 0.04 becomes
            // 0.0 and then 1. Math.Round uses round-half-to-even here, so 2.25 becomes 2.2.
            _lineWidth = Math.Clamp(Math.Round(lineWidth, 1), 1, 80);
        }
        OnChanged();
    }

    public void AdjustLineWidth(double delta)
    {
        // The sum is clamped by SetLineWidth, so 79 plus a delta of 5 stores 80.
        SetLineWidth(LineWidth + delta);
    }

    public void SetFontSize(double fontSize)
    {
        lock (_gate)
        {
            // Same rounding as line width but clamped to 8..96, so 120 stores 96.
            _fontSize = Math.Clamp(Math.Round(fontSize, 1), 8, 96);
        }
        OnChanged();
    }

    public void AdjustFontSize(double delta)
    {
        SetFontSize(FontSize + delta);
    }

    public void SetLaserFadeDelaySeconds(double seconds)
    {
        lock (_gate)
        {
            // Rounded to one decimal, then clamped to 0.5..15 seconds; 0.42 rounds to 0.4 and is
            // raised to 0.5.
            _laserFadeDelaySeconds = Math.Clamp(
                Math.Round(seconds, 1),
                0.5,
                15);
        }
        OnChanged();
    }

    public void SetSmoothImage(bool smoothImage)
    {
        lock (_gate)
        {
            _smoothImage = smoothImage;
        }
        OnChanged();
    }

    public void SetAnimateZoom(bool animateZoom)
    {
        lock (_gate)
        {
            _animateZoom = animateZoom;
        }
        OnChanged();
    }

    public void SetTelescopeZoomOut(bool telescopeZoomOut)
    {
        lock (_gate)
        {
            _telescopeZoomOut = telescopeZoomOut;
        }
        OnChanged();
    }

    public void SetSnapToGrid(bool snapToGrid)
    {
        lock (_gate)
        {
            _snapToGrid = snapToGrid;
        }
        OnChanged();
    }

    public void SetCropAspectRatio(CropAspectRatio cropAspectRatio)
    {
        lock (_gate)
        {
            _cropAspectRatio = cropAspectRatio;
        }

        OnChanged();
    }

    public void SetToolbarHorizontalOffset(double offset)
    {
        lock (_gate)
        {
            // Rounded only; there is no range limit on the offset.
            _toolbarHorizontalOffset = Math.Round(offset, 1);
        }

        OnChanged();
    }

    public void SetHotkeyShortcuts(string zoomShortcut, string liveZoomShortcut, string drawShortcut, string liveDrawShortcut)
    {
        // Sends all four values through the same validation as any other update, so an unparseable
        // value is skipped on its own and that id keeps its previous shortcut.
        SetKeyboardShortcuts(new Dictionary<string, string>
        {
            ["zoom"] = zoomShortcut,
            ["live-zoom"] = liveZoomShortcut,
            ["draw"] = drawShortcut,
            ["live-draw"] = liveDrawShortcut,
        });
    }

    public string GetKeyboardShortcut(string id)
    {
        lock (_gate)
        {
            return GetKeyboardShortcutLocked(id);
        }
    }

    public void SetKeyboardShortcut(string id, string shortcut)
    {
        SetKeyboardShortcuts(new Dictionary<string, string> { [id] = shortcut });
    }

    public void SetKeyboardShortcuts(IReadOnlyDictionary<string, string> shortcuts)
    {
        lock (_gate)
        {
            foreach (var (id, shortcut) in shortcuts)
            {
                // Entries with an id missing from the catalog, or with text that does not parse
                // under that id's modifier rule, are skipped without error.
                if (!KeyboardShortcutCatalog.DefaultShortcuts.ContainsKey(id) ||
                    !HotkeyGesture.TryParseShortcut(shortcut, out var parsed, KeyboardShortcutCatalog.RequiresModifier(id)))
                {
                    continue;
                }

                // Storing the parsed DisplayText makes equivalent spellings of a shortcut collapse
                // to one form before it is compared with the default.
                var defaultShortcut = KeyboardShortcutCatalog.DefaultShortcuts[id];
                if (StringComparer.OrdinalIgnoreCase.Equals(parsed.DisplayText, defaultShortcut))
                {
                    // Setting a shortcut back to its default drops the override, so
                    // KeyboardShortcuts stays limited to real changes.
                    _keyboardShortcuts.Remove(id);
                }
                else
                {
                    _keyboardShortcuts[id] = parsed.DisplayText;
                }
            }
        }
        // Raised even when every entry was skipped.
        OnChanged();
    }

    public void ResetKeyboardShortcuts()
    {
        lock (_gate)
        {
            // Clearing the overrides makes every id fall back to its catalog default.
            _keyboardShortcuts.Clear();
        }
        OnChanged();
    }

    public void SetDrawArrowsFromStart(bool drawArrowsFromStart)
    {
        lock (_gate)
        {
            _drawArrowsFromStart = drawArrowsFromStart;
        }
        OnChanged();
    }

    public void SetLaunchOnStartup(bool launchOnStartup)
    {
        lock (_gate)
        {
            _launchOnStartup = launchOnStartup;
        }
        OnChanged();
    }

    public void SetShapesVisible(bool visible)
    {
        lock (_gate)
        {
            _shapesVisible = visible;
        }
        OnChanged();
    }

    public void SetToolbarVisible(bool visible)
    {
        lock (_gate)
        {
            _toolbarVisible = visible;
        }
        OnChanged();
    }

    public void SetHideUiFromCapture(bool hideUiFromCapture)
    {
        lock (_gate)
        {
            _hideUiFromCapture = hideUiFromCapture;
        }
        OnChanged();
    }

    public void SetClickThrough(bool enabled)
    {
        lock (_gate)
        {
            // Turning click-through on forces the state on as well; turning it off leaves Enabled
            // as it is.
            _clickThrough = enabled;
            if (enabled)
            {
                _enabled = true;
            }
        }
        OnChanged();
    }

    public void AddShape(AnnotationShape shape, bool selectShape = true)
    {
        lock (_gate)
        {
            // The snapshot is taken before the add, so one Undo removes the shape and restores the
            // previous selection; pushing also empties the redo stack.
            PushUndoSnapshotLocked();
            _shapes.Add(shape);
            // With selectShape false the selection is cleared, not kept, so adding a shape always
            // replaces the current selection.
            _selectedShapeId = selectShape ? shape.Id : null;
            _selectedShapeIds.Clear();
            if (selectShape)
            {
                _selectedShapeIds.Add(shape.Id);
            }

            ApplySelectionLocked();
        }

        OnChanged();
    }

    public void SelectShape(Guid? shapeId)
    {
        lock (_gate)
        {
            // The id is not checked here; ApplySelectionLocked drops it if no shape has it, so an
            // unknown id ends with nothing selected.
            _selectedShapeId = shapeId;
            _selectedShapeIds.Clear();
            if (shapeId.HasValue)
            {
                _selectedShapeIds.Add(shapeId.Value);
            }

            ApplySelectionLocked();
        }

        OnChanged();
    }

    public void SelectShapes(IEnumerable<Guid> shapeIds)
    {
        lock (_gate)
        {
            _selectedShapeIds.Clear();
            // Ids with no matching shape are ignored and duplicates collapse in the set; each
            // lookup scans the whole shape list.
            foreach (var shapeId in shapeIds)
            {
                if (_shapes.Any(shape => shape.Id == shapeId))
                {
                    _selectedShapeIds.Add(shapeId);
                }
            }

            // The primary becomes whichever id the set enumerates last, and an empty set leaves no
            // primary selection.
            _selectedShapeId = _selectedShapeIds.LastOrDefault();
            if (_selectedShapeId == Guid.Empty)
            {
                _selectedShapeId = null;
            }

            ApplySelectionLocked();
        }

        OnChanged();
    }

    public void SelectAllShapes()
    {
        lock (_gate)
        {
            _selectedShapeIds.Clear();
            foreach (var shape in _shapes)
            {
                _selectedShapeIds.Add(shape.Id);
            }

            _selectedShapeId = _selectedShapeIds.LastOrDefault();
            if (_selectedShapeId == Guid.Empty)
            {
                _selectedShapeId = null;
            }

            ApplySelectionLocked();
        }

        OnChanged();
    }

    public AnnotationShape? GetSelectedShape()
    {
        lock (_gate)
        {
            // Looks up the primary id only; other selected shapes are reached through
            // GetSelectedShapes.
            return _selectedShapeId is null
                ? null
                : _shapes.FirstOrDefault(shape => shape.Id == _selectedShapeId);
        }
    }

    public IReadOnlyList<AnnotationShape> GetSelectedShapes()
    {
        lock (_gate)
        {
            // Returned in shape-list order, not selection order.
            return _shapes.Where(shape => _selectedShapeIds.Contains(shape.Id)).ToList();
        }
    }

    public void DeleteSelectedShape()
    {
        lock (_gate)
        {
            // Returns without a snapshot or event when nothing is selected, so an empty delete
            // adds no undo step.
            if (_selectedShapeIds.Count == 0)
            {
                return;
            }

            PushUndoSnapshotLocked();
            // Removes every shape in the selected set, not just the primary one.
            _shapes.RemoveAll(shape => _selectedShapeIds.Contains(shape.Id));
            _selectedShapeId = null;
            _selectedShapeIds.Clear();
            ApplySelectionLocked();
        }
        OnChanged();
    }

    public void ClearShapes()
    {
        lock (_gate)
        {
            // Skipped when there are no shapes, so repeated clears do not stack empty undo steps.
            if (_shapes.Count == 0)
            {
                return;
            }

            PushUndoSnapshotLocked();
            _shapes.Clear();
            _selectedShapeId = null;
            _selectedShapeIds.Clear();
            ApplySelectionLocked();
        }
        OnChanged();
    }

    /// <summary>
    /// Unlike ClearShapes this also wipes both history stacks, so the removal cannot be undone.
    /// </summary>
    public void ResetShapes()
    {
        lock (_gate)
        {
            _shapes.Clear();
            _selectedShapeId = null;
            _selectedShapeIds.Clear();
            _undoStack.Clear();
            _redoStack.Clear();
            ApplySelectionLocked();
        }
        OnChanged();
    }

    /// <summary>
    /// Records the current shapes without changing them and without raising Changed. Because Shapes
    /// and GetSelectedShapes hand out the live objects, a caller can save history first and then
    /// edit those objects in place.
    /// </summary>
    public void CaptureUndoSnapshot()
    {
        lock (_gate)
        {
            PushUndoSnapshotLocked();
        }
    }

    public bool Undo()
    {
        lock (_gate)
        {
            // Returns false with no event when there is nothing to undo.
            if (!_undoStack.TryPop(out var snapshot))
            {
                return false;
            }

            // The current state goes to redo before the snapshot is restored. After adding A and
            // then B, Undo pushes {A, B} to redo and leaves {A}; Redo then pushes {A} back to undo
            // and restores {A, B}.
            _redoStack.Push(CaptureSnapshotLocked());
            RestoreSnapshotLocked(snapshot);
        }

        OnChanged();
        return true;
    }

    public bool Redo()
    {
        lock (_gate)
        {
            if (!_redoStack.TryPop(out var snapshot))
            {
                return false;
            }

            // Mirrors Undo; any new edit that goes through PushUndoSnapshotLocked clears this redo
            // history.
            _undoStack.Push(CaptureSnapshotLocked());
            RestoreSnapshotLocked(snapshot);
        }

        OnChanged();
        return true;
    }

    /// <summary>
    /// Raises Changed without touching any field, so listeners see edits made directly on shape
    /// objects.
    /// </summary>
    public void NotifyShapeChanged()
    {
        OnChanged();
    }

    /// <summary>
    /// Off, Select, the live-draw modes and Text are never remembered as the last draw mode.
    /// </summary>
    private static bool IsPersistentDrawMode(DrawMode mode)
    {
        return mode is not (DrawMode.Off or DrawMode.Select or DrawMode.LiveDraw or DrawMode.LiveDrawOn or DrawMode.Text);
    }

    /// <summary>
    /// Folds Blur, FilledBlur and Pixelate into Blur, so the remembered mode never holds the other
    /// two.
    /// </summary>
    private static DrawMode NormalizePersistentDrawMode(DrawMode mode)
    {
        if (mode is DrawMode.Blur or DrawMode.FilledBlur or DrawMode.Pixelate)
        {
            return DrawMode.Blur;
        }

        return mode;
    }

    /// <summary>
    /// Caller must hold _gate; overrides win, and otherwise the catalog default for the id is
    /// returned.
    /// </summary>
    private string GetKeyboardShortcutLocked(string id)
    {
        return _keyboardShortcuts.TryGetValue(id, out var value)
            ? value
            : KeyboardShortcutCatalog.DefaultShortcuts[id];
    }

    /// <summary>
    /// Called after each lock block ends, so handlers run on the calling thread without _gate held.
    /// </summary>
    private void OnChanged() => Changed?.Invoke(this, EventArgs.Empty);

    private void PushUndoSnapshotLocked()
    {
        // Any new recorded edit makes the old redo history unreachable, so it is discarded here.
        _undoStack.Push(CaptureSnapshotLocked());
        _redoStack.Clear();
    }

    private ShapeSnapshot CaptureSnapshotLocked()
    {
        // Shapes are cloned so later in-place edits to live shapes cannot alter the stored
        // history.
        return new ShapeSnapshot(
            _shapes.Select(shape => shape.Clone()).ToList(),
            _selectedShapeId,
            _selectedShapeIds.ToHashSet());
    }

    private void RestoreSnapshotLocked(ShapeSnapshot snapshot)
    {
        _shapes.Clear();
        // Clones again so the live list never shares objects with a snapshot.
        _shapes.AddRange(snapshot.Shapes.Select(shape => shape.Clone()));
        _selectedShapeId = snapshot.SelectedShapeId;
        _selectedShapeIds.Clear();
        foreach (var shapeId in snapshot.SelectedShapeIds)
        {
            _selectedShapeIds.Add(shapeId);
        }

        ApplySelectionLocked();
    }

    private void ApplySelectionLocked()
    {
        // The primary id is added first so the set always contains it before it is filtered.
        if (_selectedShapeId is not null)
        {
            _selectedShapeIds.Add(_selectedShapeId.Value);
        }

        // Drops ids whose shapes no longer exist, for example after a delete or after restoring a
        // snapshot.
        _selectedShapeIds.IntersectWith(_shapes.Select(shape => shape.Id));
        // If the primary was filtered out, another remaining selected id takes its place, or there
        // is no primary when the set is empty.
        if (_selectedShapeId is not null && !_selectedShapeIds.Contains(_selectedShapeId.Value))
        {
            _selectedShapeId = _selectedShapeIds.LastOrDefault();
            if (_selectedShapeId == Guid.Empty)
            {
                _selectedShapeId = null;
            }
        }

        // Each shape's Selected flag is rewritten from the set, so flags set elsewhere are
        // overwritten here.
        foreach (var shape in _shapes)
        {
            shape.Selected = _selectedShapeIds.Contains(shape.Id);
        }
    }

    /// <summary>
    /// Holds its own list and set copies, so pushing or restoring it never aliases the live
    /// collections.
    /// </summary>
    private sealed record ShapeSnapshot(
        List<AnnotationShape> Shapes,
        Guid? SelectedShapeId,
        HashSet<Guid> SelectedShapeIds);
}
