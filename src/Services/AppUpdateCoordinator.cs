/*
 * A one-slot gate that lets only one update check run; each successful TryEnterAsync must be
 * matched by one Leave.
 */
namespace Zoominator.App.Services;

internal static class AppUpdateCoordinator
{
    private static readonly SemaphoreSlim UpdateGate = new(1, 1);

    /// <summary>
    /// With a zero timeout this completes at once, returning false if the slot is taken.
    /// </summary>
    public static Task<bool> TryEnterAsync() => UpdateGate.WaitAsync(0);

    public static void Leave() => UpdateGate.Release();
}
