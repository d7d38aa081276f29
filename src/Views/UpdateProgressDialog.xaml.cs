/*
 * A non-modal progress window for an update download, themed when it is built; SetProgress updates
 * both the progress bar and the status text from a percentage.
 */
using System.Windows;
using Zoominator.App.Services;

namespace Zoominator.App.Views;

public partial class UpdateProgressDialog : Window
{
    public UpdateProgressDialog(string statusText)
    {
        InitializeComponent();
        AppThemeService.Apply(Resources);
        NativeWindowThemeService.ApplyTitleBar(this, AppThemeService.UseLightTheme());
        StatusText.Text = statusText;
    }

    public void SetProgress(int progress)
    {
        // Out-of-range values are pinned; for example 130 shows as 100% and -5 as 0%.
        var clampedProgress = Math.Clamp(progress, 0, 100);
        DownloadProgress.Value = clampedProgress;
        StatusText.Text = $"Downloading update... {clampedProgress}%";
    }
}
