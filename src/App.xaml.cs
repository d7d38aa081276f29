using System.Windows;
using System.Windows.Interop;
using Velopack;
using Zoominator.App.LocalApi;
using Zoominator.App.Models;
using Zoominator.App.Services;

namespace Zoominator.App;

/// <summary>
/// Starts the tray program. Nothing shows at start: the tray menu, the global hotkeys and the local
/// API are the ways in, and only the tray's Quit ends the program.
/// </summary>
public partial class App : Application
{
    private OverlayController? _overlayController;
    private HotkeyService? _hotkeyService;
    private TrayIconService? _trayIconService;
    private StreamDeckApiHost? _apiHost;

    [STAThread]
    private static void Main()
    {
        // Velopack's install, update and uninstall hooks run before anything of WPF starts.
        VelopackApp.Build().Run();
        var app = new App();
        app.InitializeComponent();
        app.Run();
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var state = new ZoominatorState();
        _overlayController = new OverlayController(state, Dispatcher, new ScreenCaptureService());

        // The main window is never shown, but it gets a handle: HotkeyService receives WM_HOTKEY
        // through it, and dialogs take it as their owner.
        var mainWindow = new MainWindow();
        MainWindow = mainWindow;
        new WindowInteropHelper(mainWindow).EnsureHandle();

        _hotkeyService = new HotkeyService(mainWindow, _overlayController, state);
        _hotkeyService.Start();
        _trayIconService = new TrayIconService(state, _overlayController, mainWindow);
        _trayIconService.Start();
        _apiHost = new StreamDeckApiHost(state, _overlayController);
        await _apiHost.StartAsync();
        await AppUpdateRunner.CheckForUpdatesAfterDelayAsync(mainWindow);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _hotkeyService?.Dispose();
        _trayIconService?.Dispose();
        _overlayController?.Dispose();
        if (_apiHost is { } apiHost)
        {
            // Stopped on the thread pool: its awaits would otherwise wait for this blocked UI
            // thread.
            Task.Run(() => apiHost.DisposeAsync().AsTask()).GetAwaiter().GetResult();
        }

        base.OnExit(e);
    }
}
