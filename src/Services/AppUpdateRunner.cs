/*
 * Runs an update check with Velopack from the first query to the restart prompt, showing every
 * dialog owned by the given window. CheckForUpdatesAsync first claims the AppUpdateCoordinator
 * gate, then resolves the feed URL and checks that the app is installed. Next it offers a restart
 * for an update already staged, or otherwise queries the feed, asks the user through
 * UpdateAvailableDialog, downloads with a progress window and prompts to restart. The
 * isUserInitiated flag decides whether status and failure messages appear; background checks only
 * surface the update and restart prompts.
 */
using System.Windows;
using Velopack;
using Zoominator.App.Views;

namespace Zoominator.App.Services;

internal static class AppUpdateRunner
{
    /// <summary>
    /// Background check: waits two seconds, then runs silently unless an update or a staged restart
    /// is found.
    /// </summary>
    public static async Task CheckForUpdatesAfterDelayAsync(Window owner)
    {
        await Task.Delay(TimeSpan.FromSeconds(2));
        await CheckForUpdatesAsync(owner, isUserInitiated: false);
    }

    public static async Task CheckForUpdatesAsync(Window owner, bool isUserInitiated)
    {
        // Does not wait; returns false immediately if another check holds the gate.
        var ownsUpdateCheck = await AppUpdateCoordinator.TryEnterAsync();
        if (!ownsUpdateCheck)
        {
            if (isUserInitiated)
            {
                ZoominatorDialog.ShowMessage(owner, "Zoominator update", "Another update check is already running.", "OK");
            }

            // Returns before the try block so Leave is never called for a gate this call does not
            // own.
            return;
        }

        try
        {
            var updateUrl = AppUpdateService.GetUpdateUrl();
            // GetUpdateUrl can return an empty string when the assembly metadata entry exists but
            // is empty, because its fallback only covers null.
            if (string.IsNullOrWhiteSpace(updateUrl))
            {
                if (isUserInitiated)
                {
                    ZoominatorDialog.ShowMessage(owner, "Zoominator update", "Updates are not configured for this build.", "OK");
                }

                return;
            }

            var updateManager = new UpdateManager(updateUrl);
            // Update operations need an installed copy; other copies stop here.
            if (!updateManager.IsInstalled)
            {
                if (isUserInitiated)
                {
                    ZoominatorDialog.ShowMessage(owner, "Zoominator update", "Updates are available after Zoominator is installed.", "OK");
                }

                return;
            }

            // An update downloaded earlier and waiting for a restart is offered again without
            // querying the feed.
            var pendingUpdate = updateManager.UpdatePendingRestart;
            if (pendingUpdate is not null)
            {
                PromptToRestartAfterUpdate(owner, updateManager, pendingUpdate, "An update is ready. Restart Zoominator to finish updating?", isUserInitiated);
                return;
            }

            // Null means the feed has no newer release.
            var update = await updateManager.CheckForUpdatesAsync();
            if (update is null)
            {
                if (isUserInitiated)
                {
                    ZoominatorDialog.ShowMessage(owner, "Zoominator update", "Zoominator is up to date.", "OK");
                }

                return;
            }

            var version = update.TargetFullRelease.Version.ToString();
            var releaseNotesUrl = AppUpdateService.GetReleaseNotesUrl(updateUrl);

            // False means the user declined the update.
            if (!UpdateAvailableDialog.Show(owner, version, update.TargetFullRelease.NotesHTML, releaseNotesUrl))
            {
                return;
            }

            // On failure the helper has already shown its own error, so this just stops.
            var downloadCompleted = await DownloadUpdateWithProgressAsync(owner, updateManager, update, version);
            if (!downloadCompleted)
            {
                return;
            }

            PromptToRestartAfterUpdate(
                owner,
                updateManager,
                update,
                $"Version {version} is ready. Restart Zoominator to finish updating?",
                isUserInitiated);
        }
        catch
        {
            // Catches failures from URL resolution, the feed query or the dialogs; background
            // checks swallow them silently.
            if (isUserInitiated)
            {
                ZoominatorDialog.ShowMessage(
                    owner,
                    "Zoominator update",
                    "We couldn't check for updates. Check your connection and try again.",
                    "OK");
            }
        }
        finally
        {
            // Runs on every path after the gate was acquired, including early returns and
            // exceptions.
            AppUpdateCoordinator.Leave();
        }
    }

    /// <summary>
    /// Returns true on a completed download; on failure it shows an error itself, whatever
    /// isUserInitiated was, and returns false.
    /// </summary>
    private static async Task<bool> DownloadUpdateWithProgressAsync(
        Window owner,
        UpdateManager updateManager,
        UpdateInfo update,
        string version)
    {
        var progressDialog = new UpdateProgressDialog($"Downloading version {version}...")
        {
            Owner = owner,
        };
        // Shown non-modally so the download can be awaited while the window stays up.
        progressDialog.Show();

        try
        {
            await updateManager.DownloadUpdatesAsync(update, progress =>
            {
                // Progress callbacks are marshalled onto the dialog's dispatcher before they touch
                // its controls.
                progressDialog.Dispatcher.Invoke(() => progressDialog.SetProgress(progress));
            });

            return true;
        }
        catch
        {
            ZoominatorDialog.ShowMessage(
                owner,
                "Zoominator update",
                "We couldn't download the update. Check your connection and try again.",
                "OK");
            return false;
        }
        finally
        {
            // Skips Close when the window is no longer visible, for example after the user closed
            // it.
            if (progressDialog.IsVisible)
            {
                progressDialog.Close();
            }
        }
    }

    /// <summary>
    /// showDeferredMessage receives isUserInitiated, so background checks skip the follow-up note
    /// when the user chooses "Not now".
    /// </summary>
    private static void PromptToRestartAfterUpdate(
        Window owner,
        UpdateManager updateManager,
        VelopackAsset update,
        string message,
        bool showDeferredMessage)
    {
        var restartNow = ZoominatorDialog.Show(
            owner,
            "Zoominator update",
            message,
            "Restart now",
            "Not now");

        if (restartNow)
        {
            // Hands the staged update to Velopack to apply and restart the app.
            updateManager.ApplyUpdatesAndRestart(update);
            return;
        }

        if (showDeferredMessage)
        {
            ZoominatorDialog.ShowMessage(
                owner,
                "Zoominator update",
                "The update is ready and will be applied after you restart Zoominator.",
                "OK");
        }
    }
}
