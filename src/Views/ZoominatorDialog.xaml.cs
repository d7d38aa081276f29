/*
 * A themed modal message box with one or two buttons. The constructor fills the title, message and
 * button labels, and it hides the secondary button when no label is given. Show returns true only
 * when the primary button sets DialogResult to true; the secondary button or closing the window
 * gives false. ShowMessage passes null for the secondary label and ignores the result.
 */
using System.Windows;
using System.Windows.Automation;
using Zoominator.App.Services;

namespace Zoominator.App.Views;

public partial class ZoominatorDialog : Window
{
    public ZoominatorDialog(string title, string message, string primaryButtonText, string? secondaryButtonText)
    {
        InitializeComponent();
        AppThemeService.Apply(Resources);
        NativeWindowThemeService.ApplyTitleBar(this, AppThemeService.UseLightTheme());
        Title = title;
        MessageText.Text = message;
        PrimaryButton.Content = primaryButtonText;
        // Sets the automation name so assistive tools announce the same text as the button label.
        PrimaryButton.SetValue(AutomationProperties.NameProperty, primaryButtonText);

        // A null or whitespace label hides the button; Collapsed also removes it from the layout.
        if (string.IsNullOrWhiteSpace(secondaryButtonText))
        {
            SecondaryButton.Visibility = Visibility.Collapsed;
        }
        else
        {
            SecondaryButton.Content = secondaryButtonText;
            SecondaryButton.SetValue(AutomationProperties.NameProperty, secondaryButtonText);
        }

        // Deferred to Loaded so focus is requested once the window's controls are in place.
        Loaded += (_, _) => PrimaryButton.Focus();
    }

    public static bool Show(Window? owner, string title, string message, string primaryButtonText, string secondaryButtonText)
    {
        var dialog = new ZoominatorDialog(title, message, primaryButtonText, secondaryButtonText)
        {
            Owner = owner
        };

        // ShowDialog returns a nullable bool; null, as after closing the window without a button,
        // counts as false.
        return dialog.ShowDialog() == true;
    }

    public static void ShowMessage(Window? owner, string title, string message, string buttonText)
    {
        var dialog = new ZoominatorDialog(title, message, buttonText, null)
        {
            Owner = owner
        };

        dialog.ShowDialog();
    }

    private void PrimaryButton_Click(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult on a modal window also closes it.
        DialogResult = true;
    }

    private void SecondaryButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
