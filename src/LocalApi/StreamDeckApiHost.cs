/*
 * Runs a small HTTP server on the loopback address so an outside controller can read the overlay's
 * status and send it commands. StartAsync builds a slim ASP.NET Core app, makes enums travel as
 * their names in JSON, maps the health, status and command routes, and then starts listening. A
 * command POST reads an optional JSON body and hands the command name and body to the command
 * service, which returns 200 with the status or 400 with an error. The host and the command
 * service share one state object and one overlay controller. DisposeAsync stops the server, and
 * does nothing if StartAsync never built it.
 */
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Zoominator.App.Models;
using Zoominator.App.Services;

namespace Zoominator.App.LocalApi;

internal sealed class StreamDeckApiHost : IAsyncDisposable
{
    private const string ListenUrl = "http://127.0.0.1:8798";

    private readonly ZoominatorState _state;
    private readonly OverlayController _overlayController;
    private readonly ZoominatorCommandService _commandService;
    private WebApplication? _app;

    public StreamDeckApiHost(ZoominatorState state, OverlayController overlayController)
    {
        _state = state;
        _overlayController = overlayController;
        // The command service gets the same state and controller instances, so commands change
        // exactly what the status route reports.
        _commandService = new ZoominatorCommandService(state, overlayController);
    }

    public async Task StartAsync()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(ListenUrl);
        // The string enum converter writes enum values such as DrawMode as their names instead of
        // numbers, and also lets request bodies send names.
        builder.Services.Configure<Microsoft.AspNetCore.Http.Json.JsonOptions>(options =>
        {
            options.SerializerOptions.Converters.Add(new JsonStringEnumConverter());
        });

        _app = builder.Build();

        // Returns a fixed payload, so a client can check that the app is running and learn where
        // to fetch its status.
        _app.MapGet("/api/streamdeck/health", () => Results.Ok(new
        {
            ok = true,
            app = "Zoominator",
            statusUrl = ListenUrl + "/api/streamdeck/status"
        }));

        _app.MapGet("/api/streamdeck/status", () => Results.Ok(_overlayController.GetStatus()));

        _app.MapPost("/api/streamdeck/commands/{command}", async (string command, HttpRequest request) =>
        {
            // The body is read only when Content-Length is above zero. A request with no body, or
            // with an unknown length such as a chunked body, is treated as empty and replaced by a
            // default request below.
            var body = request.ContentLength is > 0
                ? await request.ReadFromJsonAsync<LocalApi.CommandRequest>()
                : null;

            var result = _commandService.ExecuteCommand(command, body ?? new LocalApi.CommandRequest());
            return result.Succeeded ? Results.Ok(result.Status) : Results.BadRequest(new { error = result.Error });
        });

        // Returns once the server is listening, not when it shuts down.
        await _app.StartAsync();
    }

    public async ValueTask DisposeAsync()
    {
        if (_app is not null)
        {
            // Gives requests still in progress one second to finish before shutdown continues.
            await _app.StopAsync(TimeSpan.FromSeconds(1));
            await _app.DisposeAsync();
        }
    }

    /// <summary>
    /// Matches the command name without regard to case, with several aliases per action, and calls
    /// the controller or the state before returning the current status. An unknown name returns 400
    /// and changes nothing. For mode, color, width and font size, a missing or unusable argument
    /// does nothing, but the call still returns 200 with the status.
    /// </summary>
    private IResult ExecuteCommand(string command, CommandRequest request)
    {
        switch (command.ToLowerInvariant())
        {
            case "toggle":
                _overlayController.Toggle();
                break;
            case "toggle-zoom":
            case "zoom":
                _overlayController.ToggleZoom();
                break;
            case "enable":
                _overlayController.Enable(null);
                break;
            case "draw":
            case "annotate":
                _overlayController.Annotate();
                break;
            case "livedraw":
            case "live-draw":
            case "toggle-livedraw":
            case "toggle-live-draw":
                _overlayController.ToggleLiveDraw();
                break;
            case "livezoom":
            case "live-zoom":
                _overlayController.ToggleLiveZoom();
                break;
            case "start-live-zoom":
            case "start-livezoom":
                _overlayController.EnsureLiveZoom();
                break;
            case "disable":
                _overlayController.Disable();
                break;
            case "zoom-in":
                _overlayController.ZoomIn();
                break;
            case "zoom-out":
                _overlayController.ZoomOut();
                break;
            case "mode":
                // IsDefined rejects numeric strings such as "99", which TryParse accepts even
                // though no DrawMode member has that value.
                if (Enum.TryParse<DrawMode>(request.Value, true, out var mode) && Enum.IsDefined(mode))
                {
                    _overlayController.SetDrawMode(mode);
                }
                break;
            case "color":
                if (!string.IsNullOrWhiteSpace(request.Value))
                {
                    // The normalized value is stored as the draw color. It is also applied to any
                    // shape that is currently selected, and NotifyShapeChanged is called so the
                    // change shows.
                    var normalized = NormalizeColor(request.Value);
                    _state.SetDrawColor(normalized);
                    if (_state.GetSelectedShape() is { } selectedColorShape)
                    {
                        selectedColorShape.Color = normalized;
                        _state.NotifyShapeChanged();
                    }
                }
                break;
            case "width":
                if (request.Number is not null)
                {
                    _state.SetLineWidth(request.Number.Value);
                }
                break;
            case "fontsize":
            case "font-size":
                if (request.Number is not null)
                {
                    _state.SetFontSize(request.Number.Value);
                    // Only a selected Text or TextArrow shape takes the new size. It copies
                    // _state.FontSize, the stored value, rather than the raw number from the
                    // request.
                    if (_state.GetSelectedShape() is { Mode: DrawMode.Text or DrawMode.TextArrow } selectedTextShape)
                    {
                        selectedTextShape.FontSize = _state.FontSize;
                        _state.NotifyShapeChanged();
                    }
                }
                break;
            case "hide-shapes":
                _state.SetShapesVisible(false);
                break;
            case "show-shapes":
                _state.SetShapesVisible(true);
                break;
            case "toggle-shapes":
                // Toggles read the current flag and write back its opposite.
                _state.SetShapesVisible(!_state.ShapesVisible);
                break;
            case "hide-toolbar":
                _state.SetToolbarVisible(false);
                break;
            case "show-toolbar":
                _state.SetToolbarVisible(true);
                break;
            case "toggle-toolbar":
                _state.SetToolbarVisible(!_state.ToolbarVisible);
                break;
            case "snap":
            case "straighten-lines":
            case "snap-to-grid":
            case "line-straightening":
                _state.SetSnapToGrid(true);
                break;
            case "no-snap-to-grid":
            case "no-snap":
            case "do-not-straighten-lines":
            case "disable-line-straightening":
                _state.SetSnapToGrid(false);
                break;
            case "toggle-snap":
            case "toggle-snap-to-grid":
            case "toggle-straight-lines":
            case "toggle-line-straightening":
                _state.SetSnapToGrid(!_state.SnapToGrid);
                break;
            case "copy":
            case "copy-snapshot":
            case "copy-image":
                _overlayController.CopySnapshot();
                break;
            case "copy-crop":
            case "copy-image-crop":
            case "copy-snapshot-crop":
                _overlayController.BeginCopySnapshotCrop();
                break;
            case "save":
            case "save-snapshot":
            case "save-image":
                _overlayController.SaveSnapshot();
                break;
            case "save-crop":
            case "save-image-crop":
            case "save-snapshot-crop":
                _overlayController.BeginSaveSnapshotCrop();
                break;
            case "click-through":
            case "clickthrough":
            case "toggle-click-through":
                _overlayController.ToggleClickThrough();
                break;
            case "delete-selected":
                _overlayController.DeleteSelectedShape();
                break;
            case "clear":
                _state.ClearShapes();
                break;
            default:
                // This is the only branch that returns an error response.
                return Results.BadRequest(new { error = $"Unknown command '{command}'." });
        }

        return Results.Ok(_overlayController.GetStatus());
    }

    /// <summary>
    /// Trims and lowercases the input only to match it against six names, so " Red " becomes
    /// "#FFFF3B30". Any other input is returned exactly as given, whitespace and case included, so
    /// "#ff0000" passes through unchanged.
    /// </summary>
    private static string NormalizeColor(string color)
    {
        return color.Trim().ToLowerInvariant() switch
        {
            "red" => "#FFFF3B30",
            "green" => "#FF34C759",
            "blue" => "#FF007AFF",
            "orange" => "#FFFF9500",
            "yellow" => "#FFFFD60A",
            "purple" => "#FFAF52DE",
            _ => color
        };
    }

    /// <summary>
    /// The request body: Value carries text arguments such as a mode or color, and Number carries
    /// numeric ones such as width or font size.
    /// </summary>
    private sealed class CommandRequest
    {
        public string? Value { get; set; }
        public double? Number { get; set; }
    }
}
