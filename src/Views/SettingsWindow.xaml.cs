/*
 * Edits the shared ZoominatorState directly: each control writes its change into the state as soon
 * as it happens, and there is no separate Save step. Shortcut boxes treat every key press as a new
 * combination and check it with the shortcuts dialog's rules. While a shortcut box has focus, a
 * static flag tells listeners to pause the global hotkeys. Colour boxes commit on Enter or on
 * losing focus, and roll back with a message when the text is not a colour. The startup checkbox
 * also writes its choice to the current user's Run registry key, and its initial tick is read from
 * both the state and that key.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using Zoominator.App.Models;
using Zoominator.App.Services;

namespace Zoominator.App.Views;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Values under this HKCU key are commands that Windows starts when this user signs in.
    /// </summary>
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValueName = "Zoominator";

    private readonly ZoominatorState state;
    /// <summary>
    /// Every box wired to OnShortcutPreviewKeyDown must be a key here, because that handler looks
    /// up its message block with the indexer.
    /// </summary>
    private readonly Dictionary<TextBox, TextBlock> shortcutMessages;
    /// <summary>
    /// colorBoxes and colorSwatches are parallel arrays. Index i of each, and index i of
    /// state.CustomColors, are the same colour.
    /// </summary>
    private readonly TextBox[] colorBoxes;
    private readonly Border[] colorSwatches;

    public SettingsWindow(ZoominatorState state)
    {
        InitializeComponent();
        AppThemeService.Apply(Resources);
        NativeWindowThemeService.ApplyTitleBar(this, AppThemeService.UseLightTheme());
        this.state = state;
        shortcutMessages = new Dictionary<TextBox, TextBlock>
        {
            [ZoomShortcutBox] = ZoomShortcutMessage,
            [LiveZoomShortcutBox] = LiveZoomShortcutMessage,
            [DrawShortcutBox] = DrawShortcutMessage,
            [LiveDrawShortcutBox] = LiveDrawShortcutMessage
        };
        colorBoxes = [ColorBox0, ColorBox1, ColorBox2, ColorBox3];
        colorSwatches = [ColorSwatch0, ColorSwatch1, ColorSwatch2, ColorSwatch3];

        ZoomShortcutBox.Text = state.ZoomShortcut;
        LiveZoomShortcutBox.Text = state.LiveZoomShortcut;
        DrawShortcutBox.Text = state.DrawShortcut;
        LiveDrawShortcutBox.Text = state.LiveDrawShortcut;
        var customColors = state.CustomColors;
        // ShowColor parses each value, so state.CustomColors must hold at least four valid colour
        // strings.
        for (var index = 0; index < colorBoxes.Length; index++)
        {
            ShowColor(index, customColors[index]);
        }

        LaserFadeSlider.Value = state.LaserFadeDelaySeconds;
        ShowLaserFadeDelay();
        // Attached only now, so setting the initial value above does not write it back.
        LaserFadeSlider.ValueChanged += OnLaserFadeChanged;
        SmoothImageCheckBox.IsChecked = state.SmoothImage;
        AnimateZoomCheckBox.IsChecked = state.AnimateZoom;
        TelescopeZoomOutCheckBox.IsChecked = state.TelescopeZoomOut;
        DrawArrowsFromStartCheckBox.IsChecked = state.DrawArrowsFromStart;
        // The Run entry outlives the program, while the state starts fresh each launch.
        LaunchOnStartupCheckBox.IsChecked = state.LaunchOnStartup || RunEntryExists();
    }

    /// <summary>
    /// True while a global shortcut box has keyboard focus. HotkeyService then pauses its hotkeys
    /// and hooks as it does for the shortcuts dialog, so a bound combination reaches the box.
    /// </summary>
    public static bool IsCapturingShortcut { get; private set; }

    public static event EventHandler? CapturingShortcutChanged;

    /// <summary>
    /// The flag is true only when focus is arriving at the sender, so a box that is losing focus
    /// clears it. It is static and is raised with a null sender, so listeners need no window
    /// instance.
    /// </summary>
    private void OnShortcutKeyboardFocusChanged(object sender, KeyboardFocusChangedEventArgs e)
    {
        IsCapturingShortcut = ReferenceEquals(e.NewFocus, sender);
        CapturingShortcutChanged?.Invoke(null, EventArgs.Empty);
    }

    private void OnShortcutPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // The box's Tag holds the catalog id of the shortcut it edits.
        var box = (TextBox)sender;
        var id = (string)box.Tag;
        string message;
        // This fails when the key press is not a usable combination, for example a bare key for an
        // id that RequiresModifier says needs one. The modifier rule message is then shown
        // instead.
        if (HotkeyGesture.TryCreateShortcut(
            Keyboard.Modifiers,
            ShortcutKeysDialog.GetEffectiveKey(e),
            out var gesture,
            KeyboardShortcutCatalog.RequiresModifier(id)))
        {
            // An empty message together with a normalised shortcut means the combination passed.
            // Only then is the state changed, and the box shows the normalised form.
            message = ShortcutKeysDialog.ValidateShortcut(state, id, gesture.DisplayText, out var normalizedShortcut);
            if (string.IsNullOrEmpty(message) && normalizedShortcut is not null)
            {
                // SetHotkeyShortcuts takes all four at once, so the edited id gets the new value
                // and the other three pass through unchanged.
                state.SetHotkeyShortcuts(
                    id == KeyboardShortcutCatalog.Zoom ? normalizedShortcut : state.ZoomShortcut,
                    id == KeyboardShortcutCatalog.LiveZoom ? normalizedShortcut : state.LiveZoomShortcut,
                    id == KeyboardShortcutCatalog.Draw ? normalizedShortcut : state.DrawShortcut,
                    id == KeyboardShortcutCatalog.LiveDraw ? normalizedShortcut : state.LiveDrawShortcut);
                box.Text = normalizedShortcut;
            }
        }
        else
        {
            message = ShortcutKeysDialog.ModifierRuleMessage(id);
        }

        var messageText = shortcutMessages[box];
        messageText.Text = message;
        // An empty message collapses the block, so a valid capture also clears an earlier error.
        messageText.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
        // Handled like the shortcuts dialog's capture, so Tab or Escape is captured rather than
        // moving focus or closing the window.
        e.Handled = true;
    }

    private void OnColorKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            CommitColor((TextBox)sender);
            e.Handled = true;
        }
    }

    private void OnColorLostFocus(object sender, RoutedEventArgs e)
    {
        CommitColor((TextBox)sender);
    }

    /// <summary>
    /// Unchanged text returns early. This keeps the lost-focus commit that follows an Enter commit
    /// from doing anything.
    /// </summary>
    private void CommitColor(TextBox box)
    {
        // This gives -1 for a box not in colorBoxes, so only the four colour boxes may call it.
        var index = Array.IndexOf(colorBoxes, box);
        var oldColor = state.CustomColors[index];
        if (box.Text == oldColor)
        {
            return;
        }

        try
        {
            state.SetCustomColor(index, box.Text);
        }
        catch (Exception exception) when (exception is FormatException or InvalidOperationException)
        {
            // Text that is no colour throws FormatException, or InvalidOperationException for an
            // "sc#" value cut short. The old colour goes back before the message opens, so a focus
            // change the message causes finds nothing left to commit.
            ShowColor(index, oldColor);
            ZoominatorDialog.ShowMessage(
                this,
                "Settings",
                "That is not a color. Use a name such as Red or a code such as #FF3B30.",
                "OK");
            return;
        }

        // The box shows the value the state stored, not the typed text, so whatever form
        // SetCustomColor keeps is what appears.
        ShowColor(index, state.CustomColors[index]);
    }

    private void ShowColor(int index, string color)
    {
        colorBoxes[index].Text = color;
        // ColorConverter accepts named colours and # codes and throws on text it cannot read.
        colorSwatches[index].Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
    }

    private void OnLaserFadeChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Each slider move is stored at once. The handler is attached only after the constructor
        // sets the starting value.
        state.SetLaserFadeDelaySeconds(e.NewValue);
        ShowLaserFadeDelay();
    }

    private void ShowLaserFadeDelay()
    {
        // The value is shown to one decimal place, so 1.5 shows as "1.5 s" and 2 shows as "2.0 s".
        LaserFadeText.Text = $"{LaserFadeSlider.Value:0.0} s";
    }

    private void OnSmoothImageClick(object sender, RoutedEventArgs e)
    {
        // IsChecked is bool?, so comparing with true turns an indeterminate null into false.
        state.SetSmoothImage(SmoothImageCheckBox.IsChecked == true);
    }

    private void OnAnimateZoomClick(object sender, RoutedEventArgs e)
    {
        state.SetAnimateZoom(AnimateZoomCheckBox.IsChecked == true);
    }

    private void OnTelescopeZoomOutClick(object sender, RoutedEventArgs e)
    {
        state.SetTelescopeZoomOut(TelescopeZoomOutCheckBox.IsChecked == true);
    }

    private void OnDrawArrowsFromStartClick(object sender, RoutedEventArgs e)
    {
        state.SetDrawArrowsFromStart(DrawArrowsFromStartCheckBox.IsChecked == true);
    }

    private void OnLaunchOnStartupClick(object sender, RoutedEventArgs e)
    {
        var launchOnStartup = LaunchOnStartupCheckBox.IsChecked == true;
        state.SetLaunchOnStartup(launchOnStartup);
        // CreateSubKey opens the key for writing, or creates it if it is missing.
        using var runKey = Registry.CurrentUser.CreateSubKey(RunKeyPath);
        if (launchOnStartup)
        {
            // The quotes keep a path with spaces as a single command.
            runKey.SetValue(RunValueName, $"\"{Environment.ProcessPath}\"");
        }
        else
        {
            // Unticking when no entry exists is harmless, because a missing value is ignored.
            runKey.DeleteValue(RunValueName, throwOnMissingValue: false);
        }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private static bool RunEntryExists()
    {
        // OpenSubKey returns null when the key is absent, and the null-conditional then makes the
        // result false.
        using var runKey = Registry.CurrentUser.OpenSubKey(RunKeyPath);
        return runKey?.GetValue(RunValueName) is not null;
    }
}
