using System.Windows;

namespace Zoominator.App.Views;

// Declared for the build; issue 10 fills it.
internal sealed class FeedbackDialog : Window
{
    public FeedbackDialog() => throw new NotImplementedException();
}
