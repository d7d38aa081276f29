using System.Windows.Input;

namespace Zoominator.App.Models;

/// <summary>
/// One key with its modifiers, in the "Mod+Key" text the catalog and the user's settings hold:
/// modifiers in the order Ctrl, Alt, Shift, Win, then the key. In "Ctrl++" the last '+' is the key.
/// </summary>
public sealed record HotkeyGesture(ModifierKeys Modifiers, Key Key)
{
    private const int ModAlt = 0x0001;
    private const int ModControl = 0x0002;
    private const int ModShift = 0x0004;
    private const int ModWin = 0x0008;

    /// <summary>
    /// Keys whose catalog text differs from the Key enum's name. Parsing also takes the enum's own
    /// names, so "OemPlus", "Oem3" or "Return" read as the same keys.
    /// </summary>
    private static readonly (Key Key, string Text)[] KeyTexts =
    [
        (Key.Escape, "Esc"),
        (Key.Back, "Backspace"),
        (Key.Enter, "Enter"),
        (Key.OemPlus, "+"),
        (Key.OemMinus, "-"),
        (Key.OemTilde, "`"),
        (Key.OemQuestion, "/"),
        (Key.PageUp, "PageUp"),
        (Key.PageDown, "PageDown"),
        (Key.D0, "0"), (Key.D1, "1"), (Key.D2, "2"), (Key.D3, "3"), (Key.D4, "4"),
        (Key.D5, "5"), (Key.D6, "6"), (Key.D7, "7"), (Key.D8, "8"), (Key.D9, "9"),
        (Key.NumPad0, "Num0"), (Key.NumPad1, "Num1"), (Key.NumPad2, "Num2"), (Key.NumPad3, "Num3"), (Key.NumPad4, "Num4"),
        (Key.NumPad5, "Num5"), (Key.NumPad6, "Num6"), (Key.NumPad7, "Num7"), (Key.NumPad8, "Num8"), (Key.NumPad9, "Num9")
    ];

    /// <summary>
    /// RegisterHotKey's MOD_ALT, MOD_CONTROL, MOD_SHIFT and MOD_WIN bits.
    /// </summary>
    public int NativeModifiers =>
        (Modifiers.HasFlag(ModifierKeys.Alt) ? ModAlt : 0) |
        (Modifiers.HasFlag(ModifierKeys.Control) ? ModControl : 0) |
        (Modifiers.HasFlag(ModifierKeys.Shift) ? ModShift : 0) |
        (Modifiers.HasFlag(ModifierKeys.Windows) ? ModWin : 0);

    public string DisplayText
    {
        get
        {
            var parts = new List<string>();
            if (Modifiers.HasFlag(ModifierKeys.Control))
            {
                parts.Add("Ctrl");
            }

            if (Modifiers.HasFlag(ModifierKeys.Alt))
            {
                parts.Add("Alt");
            }

            if (Modifiers.HasFlag(ModifierKeys.Shift))
            {
                parts.Add("Shift");
            }

            if (Modifiers.HasFlag(ModifierKeys.Windows))
            {
                parts.Add("Win");
            }

            parts.Add(KeyText(Key));
            return string.Join("+", parts);
        }
    }

    public static bool TryParseShortcut(string? text, out HotkeyGesture gesture, bool requireModifier = false)
    {
        gesture = null!;
        var trimmed = text?.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return false;
        }

        // A trailing '+' is the plus key itself; the separator before it, if any, is dropped.
        // Null modifier text means a bare key; any other text must name modifiers.
        string keyText;
        string? modifierText = null;
        if (trimmed.EndsWith('+'))
        {
            keyText = "+";
            var rest = trimmed[..^1].TrimEnd();
            if (rest.Length > 0)
            {
                if (!rest.EndsWith('+'))
                {
                    return false;
                }

                modifierText = rest[..^1];
            }
        }
        else
        {
            var separator = trimmed.LastIndexOf('+');
            keyText = trimmed[(separator + 1)..].Trim();
            if (separator >= 0)
            {
                modifierText = trimmed[..separator];
            }
        }

        var modifiers = ModifierKeys.None;
        if (modifierText is not null)
        {
            foreach (var part in modifierText.Split('+', StringSplitOptions.TrimEntries))
            {
                var modifier = ParseModifier(part);
                if (modifier == ModifierKeys.None)
                {
                    return false;
                }

                modifiers |= modifier;
            }
        }

        return TryParseKey(keyText, out var key) && TryCreateShortcut(modifiers, key, out gesture, requireModifier);
    }

    public static HotkeyGesture ParseOrDefault(string? text, string fallback)
    {
        return TryParseShortcut(text, out var gesture) || TryParseShortcut(fallback, out gesture)
            ? gesture
            : throw new FormatException($"'{fallback}' is not a shortcut.");
    }

    public static bool TryCreateShortcut(ModifierKeys modifiers, Key key, out HotkeyGesture gesture, bool requireModifier)
    {
        gesture = null!;
        if (key is Key.None or Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LeftShift
                or Key.RightShift or Key.LWin or Key.RWin or Key.System or Key.ImeProcessed ||
            (requireModifier && modifiers == ModifierKeys.None))
        {
            return false;
        }

        gesture = new HotkeyGesture(modifiers, key);
        return true;
    }

    private static ModifierKeys ParseModifier(string text)
    {
        return text.ToLowerInvariant() switch
        {
            "ctrl" or "control" => ModifierKeys.Control,
            "alt" => ModifierKeys.Alt,
            "shift" => ModifierKeys.Shift,
            "win" or "windows" => ModifierKeys.Windows,
            _ => ModifierKeys.None
        };
    }

    private static bool TryParseKey(string text, out Key key)
    {
        foreach (var (knownKey, knownText) in KeyTexts)
        {
            if (StringComparer.OrdinalIgnoreCase.Equals(knownText, text))
            {
                key = knownKey;
                return true;
            }
        }

        // Only names are taken from the enum: "123" would otherwise parse as a raw key value.
        return Enum.TryParse(text, true, out key) && text.Length > 0 && char.IsLetter(text[0]);
    }

    private static string KeyText(Key key)
    {
        foreach (var (knownKey, knownText) in KeyTexts)
        {
            if (knownKey == key)
            {
                return knownText;
            }
        }

        return key.ToString();
    }
}
