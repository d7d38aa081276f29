/*
 * Immutable value-compared snapshot of zoom, drawing, colour, visibility and capture settings,
 * plus shape count and optional selected shape id.
 */
namespace Zoominator.App.Models;

/// <summary>
/// Only the last two parameters, DrawStyle and DrawingTool, have defaults (both Pen), so positional
/// construction may omit them but must supply every earlier one in order.
/// </summary>
public sealed record ZoominatorStatus(
    bool Enabled,
    bool Zoom,
    bool LiveZoom,
    bool LiveDraw,
    double ZoomFactor,
    DrawMode DrawMode,
    DrawMode LastDrawMode,
    string DrawColor,
    IReadOnlyList<string> AvailableColors,
    IReadOnlyList<string> CustomColors,
    double LineWidth,
    double FontSize,
    double LaserFadeDelaySeconds,
    bool SmoothImage,
    bool AnimateZoom,
    bool TelescopeZoomOut,
    bool SnapToGrid,
    bool StraightenLines,
    bool ShapesVisible,
    bool ToolbarVisible,
    bool HideUiFromCapture,
    bool ClickThrough,
    int ShapeCount,
    Guid? SelectedShapeId,
    DrawMode DrawStyle = DrawMode.Pen,
    DrawMode DrawingTool = DrawMode.Pen);
