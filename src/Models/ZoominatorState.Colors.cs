using System.Windows.Media;

namespace Zoominator.App.Models;

public sealed partial class ZoominatorState
{
    /// <summary>
    /// Reads every text WPF's ColorConverter reads (names, #RGB, #ARGB, #RRGGBB, #AARRGGBB) and
    /// returns it as upper-case #AARRGGBB. Text that is no colour throws.
    /// </summary>
    public static string NormalizeColor(string color)
    {
        var value = (Color)ColorConverter.ConvertFromString(color.Trim());
        return $"#{value.A:X2}{value.R:X2}{value.G:X2}{value.B:X2}";
    }
}
