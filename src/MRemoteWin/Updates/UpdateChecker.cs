using MRemoteWin.Core;
using MRemoteWin.Platform;
using MRemoteWin.ViewModels;

namespace MRemoteWin.Updates;

/// <summary>
/// What a feed reporting a newer build returns. Notes are the release text shown in the
/// prompt.
/// </summary>
public sealed record AvailableUpdate(string Version, string? Notes);

/// <summary>
/// Asks the feed for a newer build and offers it to the user. One check runs at a time.
/// </summary>
public sealed class UpdateChecker(
    IUpdateFeed feed, IDialogs dialogs, bool enabled,
    string? settingsPath, LogStore log, Action closeForUpdate)
{
    /// <summary>
    /// Held for the whole check, prompt included. A second request meanwhile is dropped, not
    /// queued, even a manual one.
    /// </summary>
    private bool _busy;

    public bool Enabled => enabled;

    /// <summary>The launch-time check: quiet unless there is something to say, and
    /// remembers the version the user asked to be left alone about.</summary>
    public Task CheckAtLaunchAsync() => CheckAsync(manual: false);
    /// <summary>The menu entry: always gets an answer, even when the answer is "you are up
    /// to date" or "this build cannot update itself".</summary>
    public Task CheckNowAsync() => CheckAsync(manual: true);

    private async Task CheckAsync(bool manual)
    {
        // A build that cannot update itself answers only the menu entry.
        if (!enabled)
        {
            if (manual) dialogs.ShowMessage(Strings.UpdateTitle, Strings.UpdateOnlyInstalled);
            return;
        }
        if (_busy) return;
        _busy = true;
        try
        {
            AvailableUpdate? update;
            // Any exception from the feed ends the check. At launch it is only logged.
            try { update = await feed.CheckAsync(); }
            catch (Exception e)
            {
                log.Add(LogLevel.Warning, LogSource.App, string.Format(Strings.LogUpdateCheckFailed, e.Message));
                if (manual) dialogs.ShowMessage(Strings.UpdateTitle, string.Format(Strings.UpdateCheckFailed, e.Message));
                return;
            }
            if (update is null)
            {
                if (manual) dialogs.ShowMessage(Strings.UpdateTitle, string.Format(Strings.UpdateUpToDate, feed.CurrentVersion));
                return;
            }
            // A skipped version silences only the launch check; the menu entry still offers it.
            // The settings are re-read each time.
            if (!manual && settingsPath is not null
                && AppSettings.Load(settingsPath).SkippedVersion == update.Version) return;
            Offer(update);
        }
        finally { _busy = false; }
    }

    private void Offer(AvailableUpdate update)
    {
        var model = new UpdateViewModel(feed, update);
        // Modal: Choice is read once the prompt has closed. A choice other than Skip or Install
        // changes nothing.
        dialogs.ShowUpdate(model);
        switch (model.Choice)
        {
            case UpdateChoice.Skip:
                RememberSkipped(update.Version);
                break;
            case UpdateChoice.Install:
                // Installing is an answer to this prompt, which is all the skip wanted.
                RememberSkipped(null);
                // Scheduled before closeForUpdate, so the update is pending by the time the exit
                // code looks for it.
                feed.ApplyOnExit(update);
                log.Add(LogLevel.Info, LogSource.App, string.Format(Strings.LogUpdateScheduled, update.Version));
                closeForUpdate();
                break;
        }
    }

    private void RememberSkipped(string? version)
    {
        if (settingsPath is null) return;
        var settings = AppSettings.Load(settingsPath);
        // The file is written only when the value actually changes.
        if (settings.SkippedVersion != version) (settings with { SkippedVersion = version }).Save(settingsPath);
    }
}
