using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using Zoominator.App.Services;

namespace Zoominator.App.Views;

public partial class FeedbackDialog : Window
{
    private const string FeedbackAddress = "feedback@vendor.example";

    public FeedbackDialog()
    {
        InitializeComponent();
        AppThemeService.Apply(Resources);
        NativeWindowThemeService.ApplyTitleBar(this, AppThemeService.UseLightTheme());
        Loaded += (_, _) => FeedbackTextBox.Focus();
    }

    private void FeedbackTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        SendButton.IsEnabled = !string.IsNullOrWhiteSpace(FeedbackTextBox.Text);
    }

    private void SendButton_Click(object sender, RoutedEventArgs e)
    {
        var subject = Uri.EscapeDataString($"Zoominator feedback (version {AppUpdateService.DisplayVersion})");
        var body = Uri.EscapeDataString(FeedbackTextBox.Text);
        try
        {
            // UseShellExecute hands the mailto: link to the user's default mail program.
            Process.Start(new ProcessStartInfo($"mailto:{FeedbackAddress}?subject={subject}&body={body}") { UseShellExecute = true });
        }
        catch
        {
            ZoominatorDialog.ShowMessage(this, "Send feedback", "We couldn't open your mail program.", "OK");
            return;
        }

        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
