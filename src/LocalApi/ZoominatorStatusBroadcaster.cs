/*
 * Pushes status to every SignalR client, either directly on request or debounced after
 * shared-state changes. Each Changed event restarts a one-shot 75 ms timer, so a burst of changes
 * yields one broadcast 75 ms after the last, carrying the status read at that moment.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;
using Zoominator.App.Models;

namespace Zoominator.App.LocalApi;

internal sealed class ZoominatorStatusBroadcaster : IAsyncDisposable
{
    private static readonly TimeSpan BroadcastDelay = TimeSpan.FromMilliseconds(75);

    private readonly ZoominatorState _state;
    private readonly ZoominatorCommandService _commands;
    private readonly IHubContext<ZoominatorHub> _hubContext;
    private readonly Timer _timer;
    private readonly object _gate = new();
    private bool _disposed;

    public ZoominatorStatusBroadcaster(
        ZoominatorState state,
        ZoominatorCommandService commands,
        IHubContext<ZoominatorHub> hubContext)
    {
        _state = state;
        _commands = commands;
        _hubContext = hubContext;
        // Created with no due time, so the timer stays idle until the first state change arms it.
        _timer = new Timer(OnTimerElapsed);
        _state.Changed += OnStateChanged;
    }

    public Task BroadcastAsync(ZoominatorStatus status)
    {
        return _hubContext.Clients.All.SendAsync("statusChanged", status);
    }

    private void OnStateChanged(object? sender, EventArgs e)
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _timer.Change(BroadcastDelay, Timeout.InfiniteTimeSpan);
        }
    }

    private void OnTimerElapsed(object? state)
    {
        // Fire-and-forget; send failures are swallowed inside the called method.
        _ = BroadcastCurrentStatusAsync();
    }

    private async Task BroadcastCurrentStatusAsync()
    {
        try
        {
            await BroadcastAsync(_commands.GetStatus());
        }
        catch
        {
            // Best-effort notifications only.
        }
    }

    /// <summary>
    /// The disposed flag is set under the same lock OnStateChanged checks, so no later event can
    /// re-arm the timer. The await happens outside the lock because C# forbids awaiting inside one.
    /// A second call returns at once.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _state.Changed -= OnStateChanged;
            _timer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        }

        await _timer.DisposeAsync();
    }
}
