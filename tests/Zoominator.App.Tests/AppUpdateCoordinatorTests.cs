/*
 * Checks that AppUpdateCoordinator admits one holder at a time: a second TryEnterAsync fails until
 * Leave, and then entry succeeds again.
 */
using Zoominator.App.Services;

namespace Zoominator.App.Tests;

public sealed class AppUpdateCoordinatorTests
{
    [Fact]
    public async Task OnlyOneUpdateCheckRunsAtATime()
    {
        Assert.True(await AppUpdateCoordinator.TryEnterAsync());
        try
        {
            Assert.False(await AppUpdateCoordinator.TryEnterAsync());
        }
        finally
        {
            AppUpdateCoordinator.Leave();
        }

        Assert.True(await AppUpdateCoordinator.TryEnterAsync());
        AppUpdateCoordinator.Leave();
    }
}
