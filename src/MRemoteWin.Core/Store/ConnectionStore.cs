using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace MRemoteWin.Core;

/// <summary>
/// The connection tree the program edits, the file it lives in and the vault holding its
/// passwords. Every edit raises <see cref="Changed"/>, can be undone, and saves itself shortly after.
/// Members are called on the UI thread; the file watcher and the save timer come back to it
/// through the dispatch function given to the constructor.
/// </summary>
public sealed partial class ConnectionStore : IDisposable
{
    /// <summary>How long after an edit the file is written.</summary>
    private const int SaveDelayMs = 1000;

    private readonly Action<Action> _dispatch;
    private readonly Timer _saveTimer;
    private List<ConnectionItem> _items = [];
    /// <summary>
    /// Both caches are built on first use and dropped by RaiseChanged after every change.
    /// </summary>
    private Dictionary<Guid, ConnectionItem>? _index;
    private Dictionary<Guid, int>? _counts;
    private bool _disposed;

    /// <param name="paths">The data folder's files.</param>
    /// <param name="keys">Where the remember switch keeps the vault key.</param>
    /// <param name="trust">The approvals of risky connection settings.</param>
    /// <param name="dispatch">Runs an action on the UI thread.</param>
    /// <param name="watch">Whether to watch the open file for outside changes.</param>
    /// <param name="settleMs">How long the file must stay quiet after an outside write before it is read.</param>
    public ConnectionStore(AppPaths paths, IVaultKeyStore keys, ConnectionTrust trust,
        Action<Action> dispatch, bool watch, int settleMs)
    {
        Paths = paths;
        Backups = new Backups(paths.BackupsDirectory);
        Trust = trust;
        _keys = keys;
        _dispatch = dispatch;
        _watch = watch;
        _settleMs = settleMs;
        // Once disposed, nothing queued for the UI thread may save or reload any more.
        _saveTimer = new Timer(_ => _dispatch(() => { if (!_disposed) FlushPendingSave(); }));
        _watchTimer = new Timer(_ => _dispatch(() => { if (!_disposed) CheckForExternalChange(); }));
        Vault = new PasswordVault(paths.VaultPath);
        FilePath = paths.ConnectionsPath;
        // The data folder is created first so the watcher and the first save have a directory.
        System.IO.Directory.CreateDirectory(paths.DataDirectory);
        // A failed open here raises ErrorRaised before anyone listens, which is why LastError
        // keeps the message.
        if (System.IO.File.Exists(FilePath)) Open(FilePath);
        else StartWatching();
    }

    public AppPaths Paths { get; }
    /// <summary>The copies kept before the program's files are overwritten.</summary>
    public Backups Backups { get; }
    public ConnectionTrust Trust { get; }

    /// <summary>The top-level items; folders hold the rest.</summary>
    public List<ConnectionItem> Items => _items;

    /// <summary>Something in the tree or the file's state changed.</summary>
    public event Action? Changed;
    /// <summary>The whole tree was replaced: a file opened or reloaded.</summary>
    public event Action? Reloaded;
    public event Action? Saved;
    /// <summary>A message worth a line in the log.</summary>
    public event Action<string>? InfoRaised;
    /// <summary>A failure the user must see, with its reason.</summary>
    public event Action<string>? ErrorRaised;
    /// <summary>The open file changed outside while edits were unsaved; see <see cref="Conflict"/>.</summary>
    public event Action? ConflictRaised;

    /// <summary>The item with this id anywhere in the tree, or null.</summary>
    public ConnectionItem? Item(Guid id)
    {
        // ToDictionary throws on a repeated id, so the tree has to keep ids unique, as
        // RenewTakenIds does for imports.
        _index ??= AllItems().ToDictionary(i => i.Id);
        return _index.GetValueOrDefault(id);
    }

    /// <summary>How many connections each folder holds, its subfolders' included.</summary>
    public IReadOnlyDictionary<Guid, int> FolderCounts => _counts ??=
        AllItems().Where(i => i.IsFolder)
            .ToDictionary(f => f.Id, f => ConnectionTree.Descendants(f).Count(i => !i.IsFolder));

    private void RaiseChanged()
    {
        _index = null;
        _counts = null;
        Changed?.Invoke();
    }

    private void Info(string message) => InfoRaised?.Invoke(message);

    private void Error(string message)
    {
        LastError = message;
        ErrorRaised?.Invoke(message);
    }

    public void Dispose()
    {
        // This is set first so timer callbacks already queued on the UI thread do nothing.
        _disposed = true;
        StopWatching();
        _saveTimer.Dispose();
        _watchTimer.Dispose();
        // Locking last raises VaultLocked, so holders of passwords let them go.
        LockVault();
    }
}
