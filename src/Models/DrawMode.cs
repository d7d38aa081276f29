namespace Zoominator.App.Models;

/// <summary>
/// Pen comes first, so a new state's draw mode is Pen.
/// </summary>
public enum DrawMode
{
    Pen,
    Highlighter,
    Highlight,
    LaserPointer,
    Line,
    Arrow,
    Rectangle,
    Ellipse,
    FillRectangle,
    FillEllipse,
    Callout,
    Text,
    TextArrow,
    Counter,
    Blur,
    BlurLine,
    BlurRectangle,
    BlurEllipse,
    FilledBlur,
    Pixelate,
    Eraser,
    Select,
    Off,
    LiveDraw,
    LiveDrawOn,
    AudioNote,
    BoardWhiteboard,
    BoardBlackboard
}
