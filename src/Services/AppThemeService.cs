/*
 * Picks a light or dark color palette from the per-user Windows "AppsUseLightTheme" registry value
 * and writes it into a WPF resource dictionary as solid-color brushes. GetSystemTheme reads the
 * registry, UseLightTheme wraps it as a bool, and Apply walks the chosen palette and hands each
 * resource key and hex string to SetBrushColor. SetBrushColor either recolors the brush already
 * stored under the key or stores a new one. Both palettes define the same keys, so applying either
 * theme rewrites the same set of entries.
 */
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;

namespace Zoominator.App.Services;

internal static class AppThemeService
{
    /// <summary>
    /// Full key name including the hive, which is the form Registry.GetValue expects.
    /// </summary>
    private const string PersonalizeRegistryPath = "HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize";

    /// <summary>
    /// Keys are resource keys in the target dictionary; values are hex strings that SetBrushColor
    /// parses with ColorConverter.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> DarkPalette = new Dictionary<string, string>
    {
        ["WindowBackground"] = "#0E141D",
        ["Ink"] = "#F8FAFC",
        ["MutedInk"] = "#8A93A5",
        ["DimInk"] = "#7E8798",
        ["Panel"] = "#111821",
        ["PanelSoft"] = "#171E29",
        ["PanelLift"] = "#1D2633",
        ["BorderSoft"] = "#2B3442",
        ["ButtonBackground"] = "#202938",
        ["ButtonBorder"] = "#354153",
        ["ButtonHoverBackground"] = "#273245",
        ["ButtonHoverBorder"] = "#435066",
        ["ButtonPressedBackground"] = "#182231",
        ["ButtonPressedBorder"] = "#52627B",
        ["Accent"] = "#0078D4",
        ["AccentHot"] = "#1499F3",
        ["AccentText"] = "#4FC3F7",
        ["AccentButtonBackground"] = "#005FA3",
        ["AccentButtonHover"] = "#006CBF",
        ["AccentButtonPressed"] = "#004F8A",
        ["LinkText"] = "#4FC3F7",
    };

    private static readonly IReadOnlyDictionary<string, string> LightPalette = new Dictionary<string, string>
    {
        ["WindowBackground"] = "#F3F6FA",
        ["Ink"] = "#111827",
        ["MutedInk"] = "#4B5563",
        ["DimInk"] = "#5F6B7A",
        ["Panel"] = "#FFFFFF",
        ["PanelSoft"] = "#FFFFFF",
        ["PanelLift"] = "#EEF3F8",
        ["BorderSoft"] = "#C7D2E1",
        ["ButtonBackground"] = "#FFFFFF",
        ["ButtonBorder"] = "#B8C4D4",
        ["ButtonHoverBackground"] = "#EEF3F8",
        ["ButtonHoverBorder"] = "#8CA0B8",
        ["ButtonPressedBackground"] = "#E2E8F0",
        ["ButtonPressedBorder"] = "#6B7C90",
        ["Accent"] = "#006FB9",
        ["AccentHot"] = "#005FA3",
        ["AccentText"] = "#075985",
        ["AccentButtonBackground"] = "#005FA3",
        ["AccentButtonHover"] = "#006CBF",
        ["AccentButtonPressed"] = "#004F8A",
        ["LinkText"] = "#075985",
    };

    /// <summary>
    /// Anything other than a nonzero integer value, including a read failure, yields Dark.
    /// </summary>
    public static AppTheme GetSystemTheme()
    {
        try
        {
            // A missing value name returns the default 0, giving Dark; a missing key makes
            // GetValue return null, which also gives Dark.
            var value = Registry.GetValue(
                PersonalizeRegistryPath,
                "AppsUseLightTheme",
                0);

            // For example, a DWORD of 1 gives Light, and 0, null or a non-integer value gives
            // Dark.
            return value is int and not 0 ? AppTheme.Light : AppTheme.Dark;
        }
        catch
        {
            // Any exception while reading the registry falls back to the dark theme instead of
            // failing the caller.
            return AppTheme.Dark;
        }
    }

    public static bool UseLightTheme() => GetSystemTheme() == AppTheme.Light;

    public static void Apply(ResourceDictionary resources)
    {
        // The registry is read once per call, so a theme change only shows up the next time Apply
        // runs.
        foreach (var (resourceKey, color) in UseLightTheme() ? LightPalette : DarkPalette)
        {
            SetBrushColor(resources, resourceKey, color);
        }
    }

    public static void SetBrushColor(ResourceDictionary resources, string resourceKey, string color)
    {
        // A conversion result that is not a Color leaves the existing entry untouched.
        if (ColorConverter.ConvertFromString(color) is not Color colorValue)
        {
            return;
        }

        // Recoloring the existing brush updates every element holding that same brush object; a
        // frozen brush cannot be modified, so it falls through to replacement.
        if (resources[resourceKey] is SolidColorBrush brush && !brush.IsFrozen)
        {
            brush.Color = colorValue;
            return;
        }

        // Reached when the key is absent, holds another type, or holds a frozen brush; the indexer
        // adds or overwrites the entry.
        resources[resourceKey] = new SolidColorBrush(colorValue);
    }
}
