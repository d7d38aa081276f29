/*
 * Describes the app's keyboard shortcuts: stable string ids, a default binding for each id, and
 * the grouped list shown to users. Create turns the current bindings held by ZoominatorState into
 * labelled sections of editable and fixed-text entries. Matches checks a key event against an id's
 * current binding by parsing that binding with HotkeyGesture on every call. IsGlobalShortcut and
 * RequiresModifier mark the same set of ids, which are the ones listed in the "Global" section.
 */
namespace Zoominator.App.Models;

using System.Collections.Generic;
using System.Windows.Input;

/// <summary>
/// Static and stateless: every method reads bindings from the ZoominatorState passed in, so results
/// follow whatever that state holds at call time.
/// </summary>
public static class KeyboardShortcutCatalog
{
    /// <summary>
    /// These ids are the keys used in DefaultShortcuts, in state.GetKeyboardShortcut lookups and in
    /// Matches, so renaming a value changes which stored binding it finds.
    /// </summary>
    public const string Overview = "overview";
    /// <summary>
    /// The "zoomit-" ids are separate bindings for the same actions, shown in Create as the
    /// "(alternate)" entries next to their counterparts.
    /// </summary>
    public const string ZoomItZoom = "zoomit-zoom";
    public const string Zoom = "zoom";
    public const string ZoomItLiveZoom = "zoomit-live-zoom";
    public const string LiveZoom = "live-zoom";
    public const string Draw = "draw";
    public const string ZoomItDraw = "zoomit-draw";
    public const string ZoomItLiveDraw = "zoomit-live-draw";
    public const string LiveDraw = "live-draw";
    public const string HideShapes = "hide-shapes";
    public const string ZoomIn = "zoom-in";
    public const string ZoomOut = "zoom-out";
    /// <summary>
    /// Ids from here down are listed under the non-Global sections in Create and are not in the set
    /// that IsGlobalShortcut accepts.
    /// </summary>
    public const string ExitOverlay = "exit-overlay";
    public const string CenterCursor = "center-cursor";
    public const string SelectionMode = "selection-mode";
    public const string ClickThrough = "click-through";
    public const string ToggleSnapToGrid = "toggle-snap-to-grid";
    public const string Copy = "copy";
    public const string CopyCrop = "copy-crop";
    public const string Save = "save";
    public const string SaveCrop = "save-crop";
    public const string SelectAll = "select-all";
    public const string Undo = "undo";
    public const string Redo = "redo";
    public const string EraseAll = "erase-all";
    public const string Callout = "callout";
    public const string Text = "text";
    public const string Counter = "counter";
    public const string RightText = "right-text";
    public const string TextBackground = "text-background";
    public const string RightTextBackground = "right-text-background";
    public const string Blur = "blur";
    public const string StrongerBlur = "stronger-blur";
    public const string Whiteboard = "whiteboard";
    public const string Blackboard = "blackboard";
    /// <summary>
    /// Pen and highlighter ids pair up by colour: each highlighter default is its pen key with
    /// Shift added, for example "R" and "Shift+R".
    /// </summary>
    public const string RedPen = "red-pen";
    public const string GreenPen = "green-pen";
    public const string BluePen = "blue-pen";
    public const string OrangePen = "orange-pen";
    public const string YellowPen = "yellow-pen";
    public const string PurplePen = "purple-pen";
    public const string CyanPen = "cyan-pen";
    public const string MagentaPen = "magenta-pen";
    /// <summary>
    /// The four custom pens default to the digits "1" to "4", and their highlighters default to
    /// "Shift+1" to "Shift+4".
    /// </summary>
    public const string CustomPen1 = "custom-pen-1";
    public const string CustomPen2 = "custom-pen-2";
    public const string CustomPen3 = "custom-pen-3";
    public const string CustomPen4 = "custom-pen-4";
    public const string RedHighlighter = "red-highlighter";
    public const string GreenHighlighter = "green-highlighter";
    public const string BlueHighlighter = "blue-highlighter";
    public const string OrangeHighlighter = "orange-highlighter";
    public const string YellowHighlighter = "yellow-highlighter";
    public const string PurpleHighlighter = "purple-highlighter";
    public const string CyanHighlighter = "cyan-highlighter";
    public const string MagentaHighlighter = "magenta-highlighter";
    public const string CustomHighlighter1 = "custom-highlighter-1";
    public const string CustomHighlighter2 = "custom-highlighter-2";
    public const string CustomHighlighter3 = "custom-highlighter-3";
    public const string CustomHighlighter4 = "custom-highlighter-4";
    public const string IncreaseLineWidth = "increase-line-width";
    public const string DecreaseLineWidth = "decrease-line-width";
    public const string DeleteSelection = "delete-selection";
    public const string BackspaceSelection = "backspace-selection";
    public const string EditText = "edit-text";
    public const string IncreaseTextSize = "increase-text-size";
    public const string DecreaseTextSize = "decrease-text-size";

    /// <summary>
    /// Kept as a named constant so the Overview default can be referred to without a lookup in
    /// DefaultShortcuts.
    /// </summary>
    public const string OverviewShortcut = "Ctrl+/";

    /// <summary>
    /// Bindings are written as '+'-joined modifier names followed by the key. "Ctrl+Alt++" and
    /// "Ctrl++" end in the plus key itself, so splitting these strings on '+' gives an empty last
    /// part. Every default for an id that IsGlobalShortcut accepts includes Ctrl, while many
    /// overlay and drawing defaults are bare keys such as "R" or "0". The initializer assigns
    /// through the indexer, so a repeated id would replace the earlier value instead of throwing.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> DefaultShortcuts =
        new Dictionary<string, string>
        {
            [Overview] = OverviewShortcut,
            [ZoomItZoom] = "Ctrl+1",
            [Zoom] = "Ctrl+Alt+Z",
            [ZoomItLiveZoom] = "Ctrl+4",
            [LiveZoom] = "Ctrl+Alt+Shift+Z",
            [Draw] = "Ctrl+Alt+D",
            [ZoomItDraw] = "Ctrl+2",
            [ZoomItLiveDraw] = "Ctrl+Shift+4",
            [LiveDraw] = "Ctrl+Alt+Shift+D",
            [HideShapes] = "Ctrl+Alt+H",
            [ZoomIn] = "Ctrl+Alt++",
            [ZoomOut] = "Ctrl+Alt+-",
            [ExitOverlay] = "Esc",
            [CenterCursor] = "Space",
            [SelectionMode] = "S",
            [ClickThrough] = "Ctrl+Space",
            [ToggleSnapToGrid] = "Ctrl+L",
            [Copy] = "Ctrl+C",
            [CopyCrop] = "Ctrl+Shift+C",
            [Save] = "Ctrl+S",
            [SaveCrop] = "Ctrl+Shift+S",
            [SelectAll] = "Ctrl+A",
            [Undo] = "Ctrl+Z",
            [Redo] = "Ctrl+Y",
            [EraseAll] = "E",
            [Callout] = "`",
            [Text] = "T",
            [Counter] = "0",
            [RightText] = "Shift+T",
            [TextBackground] = "Ctrl+T",
            [RightTextBackground] = "Ctrl+Shift+T",
            [Blur] = "X",
            [StrongerBlur] = "Shift+X",
            [Whiteboard] = "Ctrl+W",
            [Blackboard] = "Ctrl+K",
            [RedPen] = "R",
            [GreenPen] = "G",
            [BluePen] = "B",
            [OrangePen] = "O",
            [YellowPen] = "Y",
            [PurplePen] = "P",
            [CyanPen] = "C",
            [MagentaPen] = "M",
            [CustomPen1] = "1",
            [CustomPen2] = "2",
            [CustomPen3] = "3",
            [CustomPen4] = "4",
            [RedHighlighter] = "Shift+R",
            [GreenHighlighter] = "Shift+G",
            [BlueHighlighter] = "Shift+B",
            [OrangeHighlighter] = "Shift+O",
            [YellowHighlighter] = "Shift+Y",
            [PurpleHighlighter] = "Shift+P",
            [CyanHighlighter] = "Shift+C",
            [MagentaHighlighter] = "Shift+M",
            [CustomHighlighter1] = "Shift+1",
            [CustomHighlighter2] = "Shift+2",
            [CustomHighlighter3] = "Shift+3",
            [CustomHighlighter4] = "Shift+4",
            [IncreaseLineWidth] = "Ctrl+Up",
            [DecreaseLineWidth] = "Ctrl+Down",
            [DeleteSelection] = "Delete",
            [BackspaceSelection] = "Backspace",
            [EditText] = "Enter",
            [IncreaseTextSize] = "Ctrl++",
            [DecreaseTextSize] = "Ctrl+-"
        };

    /// <summary>
    /// Builds the sections in the order they appear below. Each Editable entry copies the id's
    /// current binding from state when Create runs, so the result is a snapshot and must be rebuilt
    /// after a binding changes. Instruction entries carry a fixed label and text with no id, so
    /// they describe mouse and modifier gestures that are not read from state. Draw appears in both
    /// "Global" and "Overlay", so both entries look up the same state value.
    /// </summary>
    public static IReadOnlyList<KeyboardShortcutSection> Create(ZoominatorState state)
    {
        // The section order and the entry order inside each section are returned exactly as
        // written. The Drawing section alternates each pen with its highlighter.
        return new[]
        {
            new KeyboardShortcutSection("Global", new[]
            {
                Editable(Zoom, state, "Zoom"),
                Editable(ZoomItZoom, state, "Zoom (alternate)"),
                Editable(LiveZoom, state, "Live Zoom"),
                Editable(ZoomItLiveZoom, state, "Live Zoom (alternate)"),
                Editable(Draw, state, "Draw"),
                Editable(ZoomItDraw, state, "Draw (alternate)"),
                Editable(LiveDraw, state, "Live Draw"),
                Editable(ZoomItLiveDraw, state, "Live Draw (alternate)"),
                Editable(ZoomIn, state, "Zoom in"),
                Editable(ZoomOut, state, "Zoom out"),
                Editable(HideShapes, state, "Hide or show existing annotations")
            }),
            new KeyboardShortcutSection("Overlay", new[]
            {
                Editable(Overview, state, "Show keyboard shortcuts"),
                Editable(ExitOverlay, state, "Exit overlay or live zoom"),
                Editable(Draw, state, "Draw activity"),
                Editable(CenterCursor, state, "Center cursor"),
                Editable(SelectionMode, state, "Select activity"),
                Editable(ClickThrough, state, "Pass-through activity"),
                Editable(ToggleSnapToGrid, state, "Straighten lines"),
                KeyboardShortcutEntry.Instruction("Mouse wheel", "Zoom in/out "),
                Editable(Copy, state, "Copy to clipboard"),
                Editable(CopyCrop, state, "Copy crop to clipboard"),
                Editable(Save, state, "Save snapshot"),
                Editable(SaveCrop, state, "Save crop")
            }),
            new KeyboardShortcutSection("Drawing", new[]
            {
                Editable(Blur, state, "Blur draw style"),
                Editable(StrongerBlur, state, "Stronger blur draw style"),
                Editable(RedPen, state, "Red draw color"),
                Editable(RedHighlighter, state, "Red highlighter draw style"),
                Editable(GreenPen, state, "Green draw color"),
                Editable(GreenHighlighter, state, "Green highlighter draw style"),
                Editable(BluePen, state, "Blue draw color"),
                Editable(BlueHighlighter, state, "Blue highlighter draw style"),
                Editable(OrangePen, state, "Orange draw color"),
                Editable(OrangeHighlighter, state, "Orange highlighter draw style"),
                Editable(YellowPen, state, "Yellow draw color"),
                Editable(YellowHighlighter, state, "Yellow highlighter draw style"),
                Editable(PurplePen, state, "Purple draw color"),
                Editable(PurpleHighlighter, state, "Purple highlighter draw style"),
                Editable(CyanPen, state, "Cyan draw color"),
                Editable(CyanHighlighter, state, "Cyan highlighter draw style"),
                Editable(MagentaPen, state, "Magenta draw color"),
                Editable(MagentaHighlighter, state, "Magenta highlighter draw style"),
                Editable(CustomPen1, state, "Custom draw color 1"),
                Editable(CustomHighlighter1, state, "Custom highlighter draw style 1"),
                Editable(CustomPen2, state, "Custom draw color 2"),
                Editable(CustomHighlighter2, state, "Custom highlighter draw style 2"),
                Editable(CustomPen3, state, "Custom draw color 3"),
                Editable(CustomHighlighter3, state, "Custom highlighter draw style 3"),
                Editable(CustomPen4, state, "Custom draw color 4"),
                Editable(CustomHighlighter4, state, "Custom highlighter draw style 4"),
                Editable(Undo, state, "Undo"),
                Editable(Redo, state, "Redo"),
                Editable(Text, state, "Text tool"),
                Editable(RightText, state, "Right-aligned text tool"),
                Editable(TextBackground, state, "Text tool with background"),
                Editable(RightTextBackground, state, "Right-aligned text tool with background"),
                Editable(Counter, state, "Counter tool"),
                Editable(Blackboard, state, "Blackboard mode"),
                Editable(Whiteboard, state, "Whiteboard mode"),
                Editable(IncreaseLineWidth, state, "Increase line width"),
                Editable(DecreaseLineWidth, state, "Decrease line width"),
                KeyboardShortcutEntry.Instruction("Up", "Zoom in, increase line width, or increase text size depending on mode"),
                KeyboardShortcutEntry.Instruction("Down", "Zoom out, decrease line width, or decrease text size depending on mode"),
                KeyboardShortcutEntry.Instruction("Drag", "Draw with the current drawing tool"),
                KeyboardShortcutEntry.Instruction("Shift-drag", "Temporarily use the line tool"),
                KeyboardShortcutEntry.Instruction("Ctrl-drag", "Temporarily use the rectangle tool"),
                KeyboardShortcutEntry.Instruction("Tab-drag", "Temporarily use the ellipse tool"),
                KeyboardShortcutEntry.Instruction("Ctrl+Shift-drag", "Temporarily use the arrow tool"),
                Editable(EraseAll, state, "Erase all"),
                Editable(Callout, state, "Callout tool"),
                KeyboardShortcutEntry.Instruction("Alt+Mouse wheel", "Increase or decrease line width")
            }),
            new KeyboardShortcutSection("Selection and Editing", new[]
            {
                Editable(DeleteSelection, state, "Delete selected shapes"),
                Editable(SelectAll, state, "Select all")
            }),
            new KeyboardShortcutSection("Text Editing", new[]
            {
                Editable(IncreaseTextSize, state, "Increase the current text shape font size"),
                Editable(DecreaseTextSize, state, "Decrease the current text shape font size"),
                KeyboardShortcutEntry.Instruction("Esc", "Commit text and return to drawing mode"),
                KeyboardShortcutEntry.Instruction("Shift+Mouse wheel", "Increase or decrease the selected or edited text shape font size")
            })
        };
    }

    /// <summary>
    /// The binding is parsed again on every call, so a change in state takes effect at the next key
    /// event without caching. If parsing fails, for example on an empty or malformed string, the
    /// &amp;&amp; short-circuits and returns false, so that id matches no key. Modifiers must be
    /// equal, not merely contained. With Save bound to "Ctrl+S", pressing S with Ctrl and Shift
    /// gives Control|Shift, which differs from Control, so the result is false.
    /// </summary>
    public static bool Matches(ZoominatorState state, string id, Key key, ModifierKeys modifiers)
    {
        // Matches a key only after the parse succeeds; the gesture out-value is read only on that
        // branch.
        return HotkeyGesture.TryParseShortcut(state.GetKeyboardShortcut(id), out var gesture, false) &&
               gesture.Key == key &&
               gesture.Modifiers == modifiers;
    }

    /// <summary>
    /// The ids accepted here are the same 11 ids listed in Create's "Global" section. Any other
    /// string gives false, and so does null, because a null string falls through to the discard
    /// arm.
    /// </summary>
    public static bool IsGlobalShortcut(string id)
    {
        // Draw returns true even though Create also lists it under "Overlay", since this checks
        // the id and not the section.
        return id switch
        {
            ZoomItZoom or ZoomItDraw or HideShapes or Zoom or Draw or ZoomItLiveZoom or ZoomItLiveDraw or LiveZoom or LiveDraw or ZoomIn or ZoomOut => true,
            _ => false
        };
    }

    /// <summary>
    /// Returns the same set as IsGlobalShortcut, so editing that switch also changes which ids must
    /// carry a modifier. Ids outside that set may be bound to bare keys such as "T" or "Space".
    /// </summary>
    public static bool RequiresModifier(string id)
    {
        return IsGlobalShortcut(id);
    }

    /// <summary>
    /// This is the only place Create reads a binding from state, which pairs the id with its
    /// current binding string and the user-facing action label.
    /// </summary>
    private static KeyboardShortcutEntry Editable(string id, ZoominatorState state, string action)
    {
        // The id is passed twice in effect: once as the entry's key and once for the lookup, so
        // the entry always shows the binding stored under its own id.
        return KeyboardShortcutEntry.Editable(id, state.GetKeyboardShortcut(id), action);
    }
}
