using System.Windows;

namespace Zoominator.App.Services;

// Declared for the build; issue 5 fills it.
internal static class NativeWindowThemeService
{
    public static void ApplyTitleBar(Window window, bool useLightTheme) => throw new NotImplementedException();
}
