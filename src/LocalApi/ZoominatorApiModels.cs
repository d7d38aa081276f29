using System.Diagnostics.CodeAnalysis;
using System.Windows;
using Zoominator.App.Models;

namespace Zoominator.App.LocalApi;

/// <summary>
/// Value carries text arguments such as mode or colour; Number carries numeric ones such as width
/// or font size. The target bounds are in screen pixels.
/// </summary>
public sealed class CommandRequest
{
    public string? Value { get; set; }
    public double? Number { get; set; }
    public int? TargetDisplayLeft { get; set; }
    public int? TargetDisplayTop { get; set; }
    public int? TargetDisplayWidth { get; set; }
    public int? TargetDisplayHeight { get; set; }

    /// <summary>
    /// Null unless all four bounds are given and the size is positive; the overlay then centres on
    /// the cursor.
    /// </summary>
    public Rect? ResolveTargetBounds()
    {
        if (TargetDisplayLeft is not { } left || TargetDisplayTop is not { } top ||
            TargetDisplayWidth is not { } width || TargetDisplayHeight is not { } height ||
            width <= 0 || height <= 0)
        {
            return null;
        }

        return new Rect(left, top, width, height);
    }
}

public sealed class ZoominatorCommandResult
{
    private ZoominatorCommandResult(ZoominatorStatus? status, string? error)
    {
        Status = status;
        Error = error;
    }

    [MemberNotNullWhen(true, nameof(Status))]
    public bool Succeeded => Status is not null;

    public ZoominatorStatus? Status { get; }

    public string? Error { get; }

    public static ZoominatorCommandResult Success(ZoominatorStatus status) => new(status, null);

    public static ZoominatorCommandResult Failure(string error) => new(null, error);
}

public sealed record ShortcutResponse(
    string Id,
    string Section,
    string Shortcut,
    string KeyboardinatorCombo,
    string Action,
    bool IsEditable,
    bool IsGlobal);

public sealed class ZoominatorDisplayDto
{
    public required string DeviceName { get; init; }
    public required string DisplayName { get; init; }
    public int Left { get; init; }
    public int Top { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
    public bool IsPrimary { get; init; }
}

public enum ZoominatorOverlayMode
{
    Draw,
    LiveDraw,
    Zoom,
    LiveZoom
}

public sealed class LaunchZoominatorOverlayRequest
{
    public ZoominatorOverlayMode Mode { get; set; }
    public double ZoomFactor { get; set; }
    public string? TargetDisplayDeviceName { get; set; }
    public int? TargetDisplayLeft { get; set; }
    public int? TargetDisplayTop { get; set; }
    public int? TargetDisplayWidth { get; set; }
    public int? TargetDisplayHeight { get; set; }
}

public sealed class LaunchZoominatorOverlayResponse
{
    public required string SessionId { get; init; }
    public ZoominatorOverlayMode Mode { get; init; }
    public string? TargetDisplayDeviceName { get; init; }
    public bool IsRunning { get; init; }
}

public sealed class ZoominatorApiStatus
{
    public bool IsRunning { get; init; }
    public bool HasActiveOverlay { get; init; }
    public string? SessionId { get; init; }
    public ZoominatorOverlayMode? ActiveMode { get; init; }
    public double ZoomFactor { get; init; }
    public string? ActiveTargetDisplayDeviceName { get; init; }
    public string? ActiveTargetDisplayName { get; init; }
    public string? ActiveTarget { get; init; }
    public required string DrawMode { get; init; }
    public required string DrawStyle { get; init; }
    public required string DrawingTool { get; init; }
    public required string DrawColor { get; init; }
    public required IReadOnlyList<string> AvailableColors { get; init; }
    public required IReadOnlyList<string> CustomColors { get; init; }
    public double LineWidth { get; init; }
    public double FontSize { get; init; }
}
