using System.Windows;
using System.Windows.Interop;
using Zoominator.App.Interop;

namespace Zoominator.App.Services;

/// <summary>
/// Matches a window's title bar, which DWM draws, to the app's light or dark theme.
/// </summary>
internal static class NativeWindowThemeService
{
    private const int DwmwaUseImmersiveDarkMode = 20;
    private const int DwmwaUseImmersiveDarkModeBefore20H1 = 19;

    public static void ApplyTitleBar(Window window, bool useLightTheme)
    {
        var handle = new WindowInteropHelper(window).Handle;
        if (handle != IntPtr.Zero)
        {
            SetDarkTitleBar(handle, !useLightTheme);
            return;
        }

        // Dialogs call this from their constructors, before WPF has created the window handle.
        window.SourceInitialized += (_, _) => SetDarkTitleBar(new WindowInteropHelper(window).Handle, !useLightTheme);
    }

    private static void SetDarkTitleBar(IntPtr handle, bool dark)
    {
        var value = dark ? 1 : 0;
        // Failures are ignored: Windows before 10 1809 has neither attribute and keeps its
        // default title bar.
        if (NativeMethods.DwmSetWindowAttribute(handle, DwmwaUseImmersiveDarkMode, ref value, sizeof(int)) != 0)
        {
            NativeMethods.DwmSetWindowAttribute(handle, DwmwaUseImmersiveDarkModeBefore20H1, ref value, sizeof(int));
        }
    }
}
