using System.Reflection;
using Velopack;
using Velopack.Locators;
using Velopack.Sources;

namespace MRemoteWin.Updates;

/// <summary>
/// The update feed over Velopack. A build that was not installed by Velopack, or has no feed
/// address, finds nothing; an update chosen for install is swapped in by Velopack's updater once
/// the program has exited (<see cref="ApplyPendingOnExit"/>).
/// </summary>
public sealed class VelopackFeed : IUpdateFeed
{
    /// <summary>
    /// Static, because ApplyPendingOnExit runs at exit without an instance. A later ApplyOnExit
    /// replaces an earlier one.
    /// </summary>
    private static (UpdateManager Manager, VelopackAsset Release)? _pending;

    private readonly UpdateManager? _manager;
    // What each check found, by version, for the download and the install that follow.
    private readonly Dictionary<string, UpdateInfo> _found = [];

    /// <summary>
    /// A null manager means no feed. CheckAsync then finds nothing, and IsInstalled asks the
    /// locator instead.
    /// </summary>
    private VelopackFeed(UpdateManager? manager) => _manager = manager;

    /// <summary>A feed over <paramref name="source"/>; with none it only knows the running build.</summary>
    public static VelopackFeed Create(IUpdateSource? source) => new(source is null ? null : new UpdateManager(source));

    /// <summary>Whether Velopack installed this build, which is what lets it update itself.</summary>
    public bool IsInstalled => _manager?.IsInstalled ?? VelopackLocator.Current.CurrentlyInstalledVersion is not null;

    /// <inheritdoc/>
    public string CurrentVersion =>
        VelopackLocator.Current.CurrentlyInstalledVersion?.ToString()
        ?? Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "";

    /// <inheritdoc/>
    public async Task<AvailableUpdate?> CheckAsync()
    {
        // Without a manager, or with nothing newer on the feed, the answer is null.
        if (_manager is null || await _manager.CheckForUpdatesAsync() is not { } info) return null;
        var release = info.TargetFullRelease;
        var version = release.Version.ToString();
        // Keyed by version. DownloadAsync and ApplyOnExit accept only a version this instance
        // found, and throw KeyNotFoundException for any other. A newer check of the same version
        // replaces the entry.
        _found[version] = info;
        return new AvailableUpdate(version, release.NotesMarkdown);
    }

    /// <inheritdoc/>
    public Task DownloadAsync(AvailableUpdate update, Action<int> progress)
        => _manager!.DownloadUpdatesAsync(_found[update.Version], progress);

    /// <inheritdoc/>
    public void ApplyOnExit(AvailableUpdate update) => _pending = (_manager!, _found[update.Version].TargetFullRelease);

    /// <summary>
    /// On exit: hands a pending update to Velopack's updater, which waits for this process to end,
    /// swaps the build in and starts it again. Returns whether it did; a failure goes to
    /// <paramref name="failed"/> and the program simply exits on the old build.
    /// </summary>
    public static bool ApplyPendingOnExit(Action<Exception> failed)
    {
        // Nothing pending: returns false, and the program exits normally.
        if (_pending is not { } pending) return false;
        try
        {
            // silent: false lets the updater show its own window. restart: true starts the new
            // build again with no arguments.
            pending.Manager.WaitExitThenApplyUpdates(pending.Release, silent: false, restart: true, restartArgs: []);
            return true;
        }
        catch (Exception e)
        {
            // Any exception goes to failed, never out of here, so the exit always goes on.
            failed(e);
            return false;
        }
    }
}
