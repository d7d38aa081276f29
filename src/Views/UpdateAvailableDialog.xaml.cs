/*
 * Asks whether to download a new version and restart, showing a summary built from the release
 * notes HTML and a link to the full notes. Show returns true only when the primary button sets
 * DialogResult to true; the secondary button or closing the window gives false.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using Zoominator.App.Services;

namespace Zoominator.App.Views;

public partial class UpdateAvailableDialog : Window
{
    private readonly string _releaseNotesUrl;

    public UpdateAvailableDialog(string version, string releaseNotesHtml, string releaseNotesUrl)
    {
        InitializeComponent();
        AppThemeService.Apply(Resources);
        NativeWindowThemeService.ApplyTitleBar(this, AppThemeService.UseLightTheme());

        _releaseNotesUrl = releaseNotesUrl;
        TitleText.Text = $"Version {version} is available. Download and restart now?";
        ReleaseNotesLink.NavigateUri = new Uri(releaseNotesUrl);

        var summary = AppUpdateService.BuildReleaseNotesSummary(releaseNotesHtml);
        // A blank summary hides the heading and shows a muted hint that points to the link
        // instead.
        if (string.IsNullOrWhiteSpace(summary))
        {
            SummaryHeading.Visibility = Visibility.Collapsed;
            SummaryText.Text = "Open the release notes to see what changed in this version.";
            SummaryText.Foreground = (Brush)FindResource("MutedInk");
        }
        else
        {
            SummaryText.Text = summary;
        }

        Loaded += (_, _) => PrimaryButton.Focus();
    }

    public static bool Show(Window? owner, string version, string releaseNotesHtml, string releaseNotesUrl)
    {
        var dialog = new UpdateAvailableDialog(version, releaseNotesHtml, releaseNotesUrl)
        {
            Owner = owner
        };
        return dialog.ShowDialog() == true;
    }

    private void ReleaseNotesLink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        try
        {
            // Opens the stored address through the shell; a failure is ignored, and Handled is set
            // on both paths so no other handler processes the request.
            Process.Start(new ProcessStartInfo(_releaseNotesUrl) { UseShellExecute = true });
        }
        catch
        {
        }
        e.Handled = true;
    }

    private void PrimaryButton_Click(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult closes the modal dialog and becomes the value ShowDialog returns.
        DialogResult = true;
    }

    private void SecondaryButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
