using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using Zoominator.App.Services;

namespace Zoominator.App.Views;

public partial class AboutDialog : Window
{
    private const string PrivacyUrl = "https://vendor.example/privacy";
    private const string TermsUrl = "https://vendor.example/terms";
    private const string LicenseUrl = "https://vendor.example/license";

    public AboutDialog()
    {
        InitializeComponent();
        AppThemeService.Apply(Resources);
        NativeWindowThemeService.ApplyTitleBar(this, AppThemeService.UseLightTheme());
        VersionText.Text = $"Version {AppUpdateService.DisplayVersion}";
        CopyrightText.Text = $"(c) {DateTime.Now.Year} Example Author. All rights reserved.";
        // Deferred to Loaded so focus is set once the window's elements are in place, not while
        // the constructor runs.
        Loaded += (_, _) => CloseButton.Focus();
    }

    private void PrivacyButton_Click(object sender, RoutedEventArgs e)
    {
        OpenLink(PrivacyUrl);
    }

    private void TermsButton_Click(object sender, RoutedEventArgs e)
    {
        OpenLink(TermsUrl);
    }

    private void LicenseButton_Click(object sender, RoutedEventArgs e)
    {
        OpenLink(LicenseUrl);
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OpenLink(string url)
    {
        try
        {
            // UseShellExecute makes the shell choose the handler for the address, such as the
            // default browser; without it the address would be started as if it were an executable
            // path.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch
        {
            ZoominatorDialog.ShowMessage(
                this,
                "About Zoominator",
                "We couldn't open the link.",
                "OK");
        }
    }
}
