/*
 * Shows a notification-area icon whose themed context menu drives the shared ZoominatorState and
 * the OverlayController. Start builds the menu and the icon. After that, each state Changed event
 * and each menu opening calls UpdateText, which reads a fresh status and rewrites the tooltip and
 * the item check marks and visibility. Menu actions either flip a state setting or open one WPF
 * window per kind through the application dispatcher. Theming is applied again on every opening so
 * colors follow the current app theme, and the nested palette, color table and renderer paint the
 * items.
 */
using Zoominator.App.Models;
using Zoominator.App.Views;

namespace Zoominator.App.Services;

/// <summary>
/// The constructor subscribes to state Changed and only Dispose unsubscribes, so an instance that
/// is never disposed stays reachable from the state.
/// </summary>
internal sealed class TrayIconService : IDisposable
{
    /// <summary>
    /// ApplyToolStripTheme turns AutoSize off and gives each non-separator item at least this width
    /// and exactly the height below.
    /// </summary>
    private const int MenuItemMinWidth = 224;
    private const int MenuItemMinHeight = 36;
    // One font for every strip and drop-down, so re-theming on each open makes no new GDI font.
    private static readonly System.Drawing.Font MenuFont = new(
        "Segoe UI",
        10,
        System.Drawing.FontStyle.Regular,
        System.Drawing.GraphicsUnit.Point);
    /// <summary>
    /// Parent for the About and Feedback dialogs, the shortcut dialog and the update runner.
    /// </summary>
    private readonly System.Windows.Window _ownerWindow;
    private readonly OverlayController _overlayController;

    private readonly ZoominatorState _state;
    /// <summary>
    /// Menu item fields stay null until Start runs, and UpdateText checks each one before use.
    /// </summary>
    private System.Windows.Forms.ToolStripMenuItem? _cropAnyItem;
    private System.Windows.Forms.ToolStripMenuItem? _cropSquareItem;
    private System.Windows.Forms.ToolStripMenuItem? _cropWidescreenItem;
    private System.Windows.Forms.ToolStripMenuItem? _checkForUpdatesItem;
    /// <summary>
    /// Dialog fields hold the currently open instance, and each window's Closed handler sets its
    /// field back to null so the next request builds a new window.
    /// </summary>
    private FeedbackDialog? _feedbackDialog;
    private System.Windows.Forms.ToolStripMenuItem? _exitDrawingModeItem;
    private System.Windows.Forms.ToolStripSeparator? _exitDrawingModeSeparator;
    private System.Windows.Forms.ToolStripMenuItem? _hideUiFromCaptureItem;
    private AboutDialog? _aboutDialog;
    private System.Windows.Forms.NotifyIcon? _notifyIcon;
    private System.Windows.Forms.ToolStripMenuItem? _straightenLinesItem;
    private System.Windows.Forms.ToolStripMenuItem? _toggleToolbarItem;
    private SettingsWindow? _settingsWindow;

    public TrayIconService(ZoominatorState state, OverlayController overlayController, System.Windows.Window ownerWindow)
    {
        _state = state;
        _overlayController = overlayController;
        _ownerWindow = ownerWindow;
        // Because the handler is hooked here, UpdateText can run before Start; it then returns
        // early since _notifyIcon is still null.
        _state.Changed += OnStateChanged;
    }

    public void Start()
    {
        var menu = new System.Windows.Forms.ContextMenuStrip();
        // No items have been added yet, so this first pass styles only the strip itself. The items
        // are themed on the first Opening, which also picks up any theme switch made since the
        // last open.
        ApplyContextMenuTheme(menu);
        menu.Opening += (_, _) =>
        {
            ApplyContextMenuTheme(menu);
            UpdateText();
        };
        // Shown only while status.Enabled is true, together with the separator below; UpdateText
        // sets both.
        _exitDrawingModeItem = new System.Windows.Forms.ToolStripMenuItem("Exit drawing/zoom mode", null, (_, _) => _overlayController.ExitDrawingMode());
        menu.Items.Add(_exitDrawingModeItem);
        _exitDrawingModeSeparator = new System.Windows.Forms.ToolStripSeparator();
        menu.Items.Add(_exitDrawingModeSeparator);
        // Each toggle flips the current state value. Its check mark is not set on click but by
        // UpdateText from the next status.
        _toggleToolbarItem = new System.Windows.Forms.ToolStripMenuItem("Hide toolbar", null, (_, _) => _state.SetToolbarVisible(!_state.ToolbarVisible));
        menu.Items.Add(_toggleToolbarItem);
        _hideUiFromCaptureItem = new System.Windows.Forms.ToolStripMenuItem("Hide UI from screen capture", null, (_, _) => _state.SetHideUiFromCapture(!_state.HideUiFromCapture));
        menu.Items.Add(_hideUiFromCaptureItem);
        _straightenLinesItem = new System.Windows.Forms.ToolStripMenuItem("Straighten lines", null, (_, _) => _state.SetSnapToGrid(!_state.SnapToGrid));
        menu.Items.Add(_straightenLinesItem);
        // The three crop items act as a radio group: UpdateText checks exactly the one equal to
        // the current CropAspectRatio.
        var cropMenuItem = new System.Windows.Forms.ToolStripMenuItem("Crop aspect ratio");
        _cropAnyItem = new System.Windows.Forms.ToolStripMenuItem("Any", null, (_, _) => _state.SetCropAspectRatio(CropAspectRatio.Any));
        _cropSquareItem = new System.Windows.Forms.ToolStripMenuItem("1:1", null, (_, _) => _state.SetCropAspectRatio(CropAspectRatio.Square));
        _cropWidescreenItem = new System.Windows.Forms.ToolStripMenuItem("16:9", null, (_, _) => _state.SetCropAspectRatio(CropAspectRatio.Widescreen));
        cropMenuItem.DropDownItems.Add(_cropAnyItem);
        cropMenuItem.DropDownItems.Add(_cropSquareItem);
        cropMenuItem.DropDownItems.Add(_cropWidescreenItem);
        menu.Items.Add(cropMenuItem);
        menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        menu.Items.Add("Keyboard shortcuts...", null, (_, _) => ShowShortcutKeys());
        menu.Items.Add("Settings...", null, (_, _) => ShowSettings());
        menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        // CheckForUpdatesAsync disables this item while a check runs, so a second click during a
        // check is not delivered.
        _checkForUpdatesItem = new System.Windows.Forms.ToolStripMenuItem("Check for updates...", null, async (_, _) => await CheckForUpdatesAsync());
        menu.Items.Add(_checkForUpdatesItem);
        menu.Items.Add("Send feedback...", null, (_, _) => ShowFeedback());
        menu.Items.Add("About", null, (_, _) => ShowAbout());
        menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        menu.Items.Add("Quit", null, (_, _) => System.Windows.Application.Current.Shutdown());

        // The icon becomes visible at once with a plain tooltip, and UpdateText replaces that text
        // straight after.
        _notifyIcon = new System.Windows.Forms.NotifyIcon
        {
            ContextMenuStrip = menu,
            Icon = LoadTrayIcon(),
            Text = "Zoominator",
            Visible = true
        };
        _notifyIcon.DoubleClick += (_, _) => _overlayController.Toggle();
        UpdateText();
    }

    /// <summary>
    /// The icon is hidden before disposal so it leaves the notification area immediately.
    /// </summary>
    public void Dispose()
    {
        _state.Changed -= OnStateChanged;
        if (_notifyIcon is not null)
        {
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();
        }
    }

    /// <summary>
    /// Runs on the UI thread via a synchronous Invoke. If the window is open and visible it is only
    /// brought forward; otherwise a new one is created.
    /// </summary>
    private void ShowSettings()
    {
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            // A window that still exists but is not visible is replaced by a new instance, not
            // reshown.
            if (_settingsWindow is { IsVisible: true })
            {
                _ = _settingsWindow.Activate();
                return;
            }

            _settingsWindow = new SettingsWindow(_state);
            _settingsWindow.Closed += (_, _) => _settingsWindow = null;
            _settingsWindow.Show();
            _ = _settingsWindow.Activate();
        });
    }

    private void ShowShortcutKeys()
    {
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            ShortcutKeysDialog.ShowFor(_ownerWindow, _state);
        });
    }

    /// <summary>
    /// May be reached off the UI thread. InvokeAsync then yields a DispatcherOperation whose result
    /// is the inner Task. The first await gets that Task and the second waits for the whole check,
    /// so the caller resumes only after it finishes.
    /// </summary>
    private async Task CheckForUpdatesAsync()
    {
        if (!System.Windows.Application.Current.Dispatcher.CheckAccess())
        {
            await await System.Windows.Application.Current.Dispatcher.InvokeAsync(CheckForUpdatesAsync);
            return;
        }

        // The menu item is disabled for the duration of the check. The finally block re-enables it
        // even when the runner throws, and the exception still propagates to the click handler.
        if (_checkForUpdatesItem is not null)
        {
            _checkForUpdatesItem.Enabled = false;
        }

        try
        {
            await AppUpdateRunner.CheckForUpdatesAsync(_ownerWindow, isUserInitiated: true);
        }
        finally
        {
            if (_checkForUpdatesItem is not null)
            {
                _checkForUpdatesItem.Enabled = true;
            }
        }
    }

    /// <summary>
    /// Same single-instance pattern as ShowSettings. The dialog is owned by _ownerWindow, so WPF
    /// keeps it above that window and closes it with it.
    /// </summary>
    private void ShowAbout()
    {
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            if (_aboutDialog is { IsVisible: true })
            {
                _ = _aboutDialog.Activate();
                return;
            }

            _aboutDialog = new AboutDialog
            {
                Owner = _ownerWindow
            };
            _aboutDialog.Closed += (_, _) => _aboutDialog = null;
            _aboutDialog.Show();
            _ = _aboutDialog.Activate();
        });
    }

    /// <summary>
    /// Same single-instance, owner-parented pattern as ShowAbout.
    /// </summary>
    private void ShowFeedback()
    {
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            if (_feedbackDialog is { IsVisible: true })
            {
                _ = _feedbackDialog.Activate();
                return;
            }

            _feedbackDialog = new FeedbackDialog
            {
                Owner = _ownerWindow
            };
            _feedbackDialog.Closed += (_, _) => _feedbackDialog = null;
            _feedbackDialog.Show();
            _ = _feedbackDialog.Activate();
        });
    }

    private void OnStateChanged(object? sender, EventArgs e)
    {
        UpdateText();
    }

    /// <summary>
    /// Resyncs the tooltip and every stateful menu item from one status snapshot. It is safe before
    /// Start because of the null check on the icon.
    /// </summary>
    private void UpdateText()
    {
        if (_notifyIcon is null)
        {
            return;
        }

        ZoominatorStatus status = _state.GetStatus();
        // ZoomFactor uses the 0.## format, so 2.0 shows as "2x" and 1.333 as "1.33x". An enabled
        // state at 2.5 reads "Zoominator on - 2.5x" followed by the DrawMode text, and a disabled
        // one reads "ready".
        _notifyIcon.Text = $"Zoominator {(status.Enabled ? "on" : "ready")} - {status.ZoomFactor:0.##}x {status.DrawMode}";
        if (_exitDrawingModeItem is not null)
        {
            _exitDrawingModeItem.Visible = status.Enabled;
        }

        if (_exitDrawingModeSeparator is not null)
        {
            // The separator is hidden together with the exit item so no stray divider stays at the
            // top of the menu.
            _exitDrawingModeSeparator.Visible = status.Enabled;
        }

        if (_toggleToolbarItem is not null)
        {
            // Inverted on purpose: the label says "Hide toolbar", so the item is checked when the
            // toolbar is not visible.
            _toggleToolbarItem.Checked = !status.ToolbarVisible;
        }

        if (_hideUiFromCaptureItem is not null)
        {
            _hideUiFromCaptureItem.Checked = status.HideUiFromCapture;
        }

        if (_straightenLinesItem is not null)
        {
            _straightenLinesItem.Checked = status.SnapToGrid;
        }

        if (_cropAnyItem is not null)
        {
            // The crop items read CropAspectRatio from the state directly rather than from the
            // status snapshot.
            _cropAnyItem.Checked = _state.CropAspectRatio == CropAspectRatio.Any;
        }

        if (_cropSquareItem is not null)
        {
            _cropSquareItem.Checked = _state.CropAspectRatio == CropAspectRatio.Square;
        }

        if (_cropWidescreenItem is not null)
        {
            _cropWidescreenItem.Checked = _state.CropAspectRatio == CropAspectRatio.Widescreen;
        }
    }

    /// <summary>
    /// Reads the current app theme on every call and builds a new palette and renderer from it, so
    /// a theme switch shows on the next menu open.
    /// </summary>
    private static void ApplyContextMenuTheme(System.Windows.Forms.ContextMenuStrip menu)
    {
        ContextMenuPalette palette = ContextMenuPalette.Create(AppThemeService.UseLightTheme());
        menu.Renderer = new ThemedContextMenuRenderer(palette);
        ApplyToolStripTheme(menu, palette);
    }

    /// <summary>
    /// Recursive: it styles the strip, then each item, then descends into each menu item's DropDown
    /// so submenus such as the crop choices match.
    /// </summary>
    private static void ApplyToolStripTheme(System.Windows.Forms.ToolStrip toolStrip, ContextMenuPalette palette)
    {
        toolStrip.BackColor = palette.Background;
        toolStrip.ForeColor = palette.Foreground;
        toolStrip.Font = MenuFont;
        toolStrip.ImageScalingSize = new System.Drawing.Size(20, 20);
        toolStrip.Padding = new System.Windows.Forms.Padding(0, 6, 0, 6);
        toolStrip.Renderer = new ThemedContextMenuRenderer(palette);

        foreach (System.Windows.Forms.ToolStripItem item in toolStrip.Items)
        {
            item.BackColor = palette.Background;
            // The disabled color is chosen here at theming time. The renderer also chooses the
            // text color from Enabled at draw time.
            item.ForeColor = item.Enabled ? palette.Foreground : palette.DisabledForeground;
            item.Margin = System.Windows.Forms.Padding.Empty;

            if (item is System.Windows.Forms.ToolStripSeparator separator)
            {
                // Separators keep their own 13-pixel height and skip the fixed item sizing below.
                separator.Height = 13;
                continue;
            }

            item.Padding = new System.Windows.Forms.Padding(18, 7, 18, 7);
            // Once AutoSize is off, the current width is compared with the preferred width, so
            // repeated theming never shrinks an item. The result is then raised to the minimum: a
            // preferred width of 180 becomes 224, and 260 stays 260. Height is always 36.
            int menuItemWidth = Math.Max(item.Width, item.GetPreferredSize(System.Drawing.Size.Empty).Width);
            item.AutoSize = false;
            item.Size = new System.Drawing.Size(
                Math.Max(menuItemWidth, MenuItemMinWidth),
                MenuItemMinHeight);

            if (item is System.Windows.Forms.ToolStripMenuItem menuItem)
            {
                menuItem.AutoToolTip = false;
                menuItem.DropDown.BackColor = palette.Background;
                menuItem.DropDown.ForeColor = palette.Foreground;
                ApplyToolStripTheme(menuItem.DropDown, palette);
            }
        }
    }

    /// <summary>
    /// Uses the icon associated with the running executable. It falls back to the generic
    /// application icon when the path is empty, when extraction returns null, or when extraction
    /// throws.
    /// </summary>
    private static System.Drawing.Icon LoadTrayIcon()
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(Environment.ProcessPath))
            {
                return System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath) ?? System.Drawing.SystemIcons.Application;
            }
        }
        catch
        {
        }

        return System.Drawing.SystemIcons.Application;
    }

    private sealed record ContextMenuPalette(
        System.Drawing.Color Background,
        System.Drawing.Color Foreground,
        System.Drawing.Color MutedForeground,
        System.Drawing.Color DisabledForeground,
        System.Drawing.Color Border,
        System.Drawing.Color HoverBackground,
        System.Drawing.Color PressedBackground,
        System.Drawing.Color CheckBackground)
    {
        /// <summary>
        /// Returns one of two fixed color sets depending on the light-theme flag. Field order in
        /// each set follows the record's parameter order.
        /// </summary>
        public static ContextMenuPalette Create(bool useLightTheme)
        {
            return useLightTheme
                ? new ContextMenuPalette(
                    System.Drawing.Color.FromArgb(255, 255, 255),
                    System.Drawing.Color.FromArgb(17, 24, 39),
                    System.Drawing.Color.FromArgb(75, 85, 99),
                    System.Drawing.Color.FromArgb(135, 145, 158),
                    System.Drawing.Color.FromArgb(199, 210, 225),
                    System.Drawing.Color.FromArgb(238, 243, 248),
                    System.Drawing.Color.FromArgb(226, 232, 240),
                    System.Drawing.Color.FromArgb(216, 229, 242))
                : new ContextMenuPalette(
                    System.Drawing.Color.FromArgb(31, 31, 31),
                    System.Drawing.Color.FromArgb(248, 250, 252),
                    System.Drawing.Color.FromArgb(138, 147, 165),
                    System.Drawing.Color.FromArgb(108, 117, 131),
                    System.Drawing.Color.FromArgb(71, 71, 71),
                    System.Drawing.Color.FromArgb(48, 48, 48),
                    System.Drawing.Color.FromArgb(58, 58, 58),
                    System.Drawing.Color.FromArgb(43, 52, 66));
        }
    }

    /// <summary>
    /// Supplies colors to the base professional renderer for the parts it still draws itself. The
    /// begin, middle and end of each gradient are set to the same color, so those gradients render
    /// solid.
    /// </summary>
    private sealed class ThemedContextMenuColorTable(ContextMenuPalette palette) : System.Windows.Forms.ProfessionalColorTable
    {
        public override System.Drawing.Color ToolStripDropDownBackground => palette.Background;
        public override System.Drawing.Color ImageMarginGradientBegin => palette.Background;
        public override System.Drawing.Color ImageMarginGradientMiddle => palette.Background;
        public override System.Drawing.Color ImageMarginGradientEnd => palette.Background;
        public override System.Drawing.Color MenuBorder => palette.Border;
        public override System.Drawing.Color MenuItemBorder => palette.HoverBackground;
        public override System.Drawing.Color MenuItemSelected => palette.HoverBackground;
        public override System.Drawing.Color MenuItemPressedGradientBegin => palette.PressedBackground;
        public override System.Drawing.Color MenuItemPressedGradientMiddle => palette.PressedBackground;
        public override System.Drawing.Color MenuItemPressedGradientEnd => palette.PressedBackground;
        public override System.Drawing.Color CheckBackground => palette.CheckBackground;
        public override System.Drawing.Color CheckSelectedBackground => palette.CheckBackground;
        public override System.Drawing.Color CheckPressedBackground => palette.PressedBackground;
        public override System.Drawing.Color SeparatorDark => palette.Border;
        public override System.Drawing.Color SeparatorLight => palette.Border;
    }

    /// <summary>
    /// Overrides border, item background, text, arrow, check and horizontal separator drawing.
    /// Everything else falls back to the base renderer with the themed color table.
    /// </summary>
    private sealed class ThemedContextMenuRenderer(ContextMenuPalette palette) : System.Windows.Forms.ToolStripProfessionalRenderer(new ThemedContextMenuColorTable(palette))
    {
        protected override void OnRenderToolStripBorder(System.Windows.Forms.ToolStripRenderEventArgs e)
        {
            using var pen = new System.Drawing.Pen(palette.Border);
            // Width and height are reduced by one because DrawRectangle with a one-pixel pen
            // covers the right and bottom edge pixels inclusively.
            var bounds = new System.Drawing.Rectangle(0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1);
            e.Graphics.DrawRectangle(pen, bounds);
        }

        protected override void OnRenderMenuItemBackground(System.Windows.Forms.ToolStripItemRenderEventArgs e)
        {
            // Pressed takes priority over hover, and hover over the plain background.
            using var backgroundBrush = new System.Drawing.SolidBrush(e.Item.Pressed ? palette.PressedBackground : e.Item.Selected ? palette.HoverBackground : palette.Background);
            e.Graphics.FillRectangle(backgroundBrush, new System.Drawing.Rectangle(System.Drawing.Point.Empty, e.Item.Size));
        }

        protected override void OnRenderItemText(System.Windows.Forms.ToolStripItemTextRenderEventArgs e)
        {
            var color = e.Item.Enabled ? palette.Foreground : palette.DisabledForeground;
            // The bounds span the item's full height so VerticalCenter centers text within the
            // 36-pixel item. NoPrefix draws & literally, and EndEllipsis trims text that does not
            // fit.
            var bounds = new System.Drawing.Rectangle(e.TextRectangle.Left, 0, e.TextRectangle.Width, e.Item.Height);
            var flags = System.Windows.Forms.TextFormatFlags.Left | System.Windows.Forms.TextFormatFlags.VerticalCenter | System.Windows.Forms.TextFormatFlags.SingleLine | System.Windows.Forms.TextFormatFlags.NoPrefix | System.Windows.Forms.TextFormatFlags.EndEllipsis;

            System.Windows.Forms.TextRenderer.DrawText(e.Graphics, e.Text, e.TextFont, bounds, color, flags);
        }

        protected override void OnRenderArrow(System.Windows.Forms.ToolStripArrowRenderEventArgs e)
        {
            // Draws a chevron from three points 4 pixels above, right of and below the center. For
            // a 16-pixel-wide arrow area centerX sits 6 pixels in; for 6 pixels wide the Math.Max
            // floor keeps it 4 pixels in.
            int centerY = e.ArrowRectangle.Top + (e.ArrowRectangle.Height / 2);
            int centerX = e.ArrowRectangle.Left + Math.Max(4, (e.ArrowRectangle.Width / 2) - 2);
            var points = new[]
            {
                new System.Drawing.Point(centerX, centerY - 4),
                new System.Drawing.Point(centerX + 4, centerY),
                new System.Drawing.Point(centerX, centerY + 4)
            };

            // e.Item can be null here, and the == false test then falls back to the enabled
            // foreground color.
            using var pen = new System.Drawing.Pen(e.Item?.Enabled == false ? palette.DisabledForeground : palette.Foreground, 1.6F)
            {
                StartCap = System.Drawing.Drawing2D.LineCap.Round,
                EndCap = System.Drawing.Drawing2D.LineCap.Round,
                LineJoin = System.Drawing.Drawing2D.LineJoin.Round
            };

            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            e.Graphics.DrawLines(pen, points);
        }

        protected override void OnRenderItemCheck(System.Windows.Forms.ToolStripItemImageRenderEventArgs e)
        {
            // The badge is square, at most 18 pixels, and centered in the image rectangle. For a
            // 24 by 20 rectangle the size is 18, offset 3 from the left and 1 from the top.
            int iconSize = Math.Min(18, Math.Min(e.ImageRectangle.Width, e.ImageRectangle.Height));
            int left = e.ImageRectangle.Left + ((e.ImageRectangle.Width - iconSize) / 2);
            int top = e.ImageRectangle.Top + ((e.ImageRectangle.Height - iconSize) / 2);
            var badgeBounds = new System.Drawing.Rectangle(left, top, iconSize, iconSize);

            // Selected items use the pressed color so the badge stays distinct from the hover
            // background behind it.
            using (var backgroundBrush = new System.Drawing.SolidBrush(e.Item.Selected ? palette.PressedBackground : palette.CheckBackground))
            {
                e.Graphics.FillRectangle(backgroundBrush, badgeBounds);
            }

            using (var borderPen = new System.Drawing.Pen(palette.Border))
            {
                e.Graphics.DrawRectangle(borderPen, badgeBounds);
            }

            using var checkPen = new System.Drawing.Pen(e.Item.Enabled ? palette.Foreground : palette.DisabledForeground, 2F)
            {
                StartCap = System.Drawing.Drawing2D.LineCap.Round,
                EndCap = System.Drawing.Drawing2D.LineCap.Round,
                LineJoin = System.Drawing.Drawing2D.LineJoin.Round
            };

            // Tick points are fixed offsets inside the badge, laid out for the 18-pixel size.
            var points = new[]
            {
                new System.Drawing.Point(badgeBounds.Left + 4, badgeBounds.Top + 9),
                new System.Drawing.Point(badgeBounds.Left + 7, badgeBounds.Top + 12),
                new System.Drawing.Point(badgeBounds.Left + 14, badgeBounds.Top + 5)
            };

            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            e.Graphics.DrawLines(checkPen, points);
        }

        protected override void OnRenderSeparator(System.Windows.Forms.ToolStripSeparatorRenderEventArgs e)
        {
            // Vertical separators use the base drawing. Horizontal ones get a single line at half
            // the item height (6 pixels for the 13-pixel separators) across the strip's width, or
            // the item's width when there is no strip.
            if (e.Vertical)
            {
                base.OnRenderSeparator(e);
                return;
            }

            int top = e.Item.Height / 2;
            using var pen = new System.Drawing.Pen(palette.Border);
            e.Graphics.DrawLine(pen, 0, top, e.ToolStrip?.Width ?? e.Item.Width, top);
        }
    }
}
