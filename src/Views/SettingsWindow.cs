using System.Windows;
using Zoominator.App.Models;

namespace Zoominator.App.Views;

// Declared for the build; issue 10 fills it.
internal sealed class SettingsWindow : Window
{
    public SettingsWindow(ZoominatorState state) => throw new NotImplementedException();
}
