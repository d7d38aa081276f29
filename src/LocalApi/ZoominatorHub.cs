/*
 * Exposes the command service over SignalR. A connecting client is first told the service is
 * available and then sent the current status. Queries pass straight through, and commands are
 * executed and then pushed to every client.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;
using Zoominator.App.Models;

namespace Zoominator.App.LocalApi;

internal sealed class ZoominatorHub : Hub
{
    private readonly ZoominatorCommandService _commands;
    private readonly ZoominatorStatusBroadcaster _broadcaster;

    public ZoominatorHub(ZoominatorCommandService commands, ZoominatorStatusBroadcaster broadcaster)
    {
        _commands = commands;
        _broadcaster = broadcaster;
    }

    public override async Task OnConnectedAsync()
    {
        await Clients.Caller.SendAsync("availabilityChanged", new { available = true });
        await Clients.Caller.SendAsync("statusChanged", _commands.GetStatus());
        await base.OnConnectedAsync();
    }

    public ZoominatorStatus GetStatus()
    {
        return _commands.GetStatus();
    }

    public IReadOnlyList<ZoominatorDisplayDto> GetDisplays()
    {
        return _commands.GetDisplays();
    }

    public IReadOnlyList<ShortcutResponse> GetShortcuts()
    {
        return _commands.GetShortcuts();
    }

    /// <summary>
    /// A null request becomes an empty one. A failed result becomes a HubException, so the client's
    /// call fails with that message. A success is broadcast to all clients, the caller included,
    /// and also returned.
    /// </summary>
    public async Task<ZoominatorStatus> ExecuteCommand(string command, CommandRequest? request)
    {
        var result = _commands.ExecuteCommand(command, request ?? new CommandRequest());
        if (!result.Succeeded)
        {
            throw new HubException(result.Error ?? "Zoominator command failed.");
        }

        await _broadcaster.BroadcastAsync(result.Status);
        return result.Status;
    }
}
