namespace Zoominator.App.Models;

/// <summary>
/// One row of the shortcut overview. Instruction rows have no id and cannot be rebound.
/// </summary>
public sealed record KeyboardShortcutEntry(string? Id, string Shortcut, string Action, bool IsEditable)
{
    public static KeyboardShortcutEntry Editable(string id, string shortcut, string action) => new(id, shortcut, action, true);

    public static KeyboardShortcutEntry Instruction(string shortcut, string action) => new(null, shortcut, action, false);
}

public sealed record KeyboardShortcutSection(string Title, IReadOnlyList<KeyboardShortcutEntry> Shortcuts);
