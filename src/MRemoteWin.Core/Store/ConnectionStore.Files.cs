using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using MRemoteWin;

namespace MRemoteWin.Core;

// The connection file: open, save, import, export, and outside changes.
public sealed partial class ConnectionStore
{
    /// <summary>
    /// Enums are written as names, so reading a file back with these same options in Parse needs
    /// the names to match. Null properties are left out.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>What a connection file holds: the tree, and no secret.</summary>
    private sealed record ConnectionFile(int Version, List<ConnectionItem> Items);

    private readonly bool _watch;
    private readonly int _settleMs;
    private readonly Timer _watchTimer;
    private FileSystemWatcher? _watcher;
    private bool _dirty;
    /// <summary>The hash of the file's content as last written or read here; anything else on disk came from outside.</summary>
    private byte[]? _diskHash;

    /// <summary>The open connection file, full path.</summary>
    public string FilePath { get; private set; }
    public string DisplayName => Path.GetFileNameWithoutExtension(FilePath);
    /// <summary>The file cannot be written: edits stay unsaved until Save As.</summary>
    public bool IsReadOnly { get; private set; }
    public bool HasUnsavedChanges => _dirty;
    /// <summary>The file changed outside while edits here were unsaved; nothing is saved until it is resolved.</summary>
    public bool Conflict { get; private set; }
    /// <summary>The last failure, kept so one during start-up can be shown once the window is up.</summary>
    public string? LastError { get; private set; }

    /// <summary>Opens a connection file in place of the current one. False (and ErrorRaised) when it cannot be read.</summary>
    public bool Open(string path)
    {
        // Full paths keep FilePath, the watcher's directory and the recent-file comparisons naming
        // the same file.
        path = Path.GetFullPath(path);
        byte[] bytes;
        List<ConnectionItem> items;
        try
        {
            bytes = File.ReadAllBytes(path);
            items = Parse(bytes);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            Error(string.Format(Strings.FileOpenFailed, Path.GetFileName(path), ex.Message));
            return false;
        }
        // Nothing is changed until the file has parsed, so a failed open leaves the current file
        // and tree as they were.
        FilePath = path;
        IsReadOnly = new FileInfo(path).IsReadOnly;
        Replace(items, bytes);
        StartWatching();
        return true;
    }

    /// <summary>Starts a new, empty connection file at the path and opens it.</summary>
    public bool CreateFile(string path)
    {
        path = Path.GetFullPath(path);
        if (Write(path, []) is not { } hash) return false;
        FilePath = path;
        IsReadOnly = false;
        // Null bytes leave _diskHash alone, so the hash from Write is set after Replace.
        Replace([], null);
        _diskHash = hash;
        StartWatching();
        return true;
    }

    /// <summary>Writes the tree to the path, which becomes the open file.</summary>
    public bool SaveAs(string path)
    {
        path = Path.GetFullPath(path);
        if (Write(path, _items) is not { } hash) return false;
        FilePath = path;
        IsReadOnly = false;
        Conflict = false;
        _dirty = false;
        _diskHash = hash;
        StartWatching();
        Saved?.Invoke();
        RaiseChanged();
        return true;
    }

    /// <summary>Writes unsaved edits now. A read-only file says why it cannot; a conflict is asked about again,
    /// and a file changed outside since it was read or written raises one instead of being written over.</summary>
    public void SaveNow()
    {
        // A conflict is checked before read-only, so an unresolved conflict is asked about again
        // whichever holds.
        if (Conflict) ConflictRaised?.Invoke();
        else if (IsReadOnly) Error(string.Format(Strings.FileSaveFailed, DisplayName, Strings.FileReadOnly));
        else
        {
            // The disk is read before writing, so an outside change turns into a conflict rather
            // than being written over.
            CheckForExternalChange();
            if (!Conflict) Save();
        }
    }

    /// <summary>Writes the edits whose save is still waiting, unless the file is read-only or in conflict.
    /// A file changed outside since it was read or written raises the conflict instead of being written over.</summary>
    public void FlushPendingSave()
    {
        // The timer is stopped first so the save this flush stands for does not run a second time.
        _saveTimer.Change(Timeout.Infinite, Timeout.Infinite);
        if (!_dirty || IsReadOnly || Conflict) return;
        CheckForExternalChange();
        if (!Conflict) Save();
    }

    /// <summary>Adds another connection file's items as a folder named after it; returns the folder's id.</summary>
    public Guid? ImportFile(string path)
    {
        List<ConnectionItem> items;
        try
        {
            items = Parse(File.ReadAllBytes(path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            Error(string.Format(Strings.FileOpenFailed, Path.GetFileName(path), ex.Message));
            return null;
        }
        var folder = ConnectionItem.Folder(Path.GetFileNameWithoutExtension(path));
        // Only ids the tree or earlier imported items already hold are renewed. The folder is
        // added after this, so its id is not compared.
        RenewTakenIds(items.SelectMany(i => ConnectionTree.Descendants(i).Prepend(i)));
        folder.Children = items;
        Record(folder.Id);
        _items.Add(folder);
        Edited();
        return folder.Id;
    }

    /// <summary>Writes the item (or the whole tree when null) to a new connection file.</summary>
    public bool Export(Guid? id, string path)
    {
        // An id that names no item exports the whole tree.
        var items = id is { } i && Item(i) is { } item ? [item] : _items;
        return Write(Path.GetFullPath(path), items) is not null;
    }

    /// <summary>Looks at the open file: an outside change reloads it when nothing is unsaved,
    /// otherwise sets <see cref="Conflict"/> and raises ConflictRaised.</summary>
    public void CheckForExternalChange()
    {
        byte[] bytes;
        try
        {
            bytes = File.ReadAllBytes(FilePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return;   // gone or busy: the next save or check sees it again
        }
        var hash = SHA256.HashData(bytes);
        // The same hash means the file still holds what was last read or written here, so events
        // caused by our own saves end here.
        if (_diskHash is not null && hash.AsSpan().SequenceEqual(_diskHash)) return;
        // The hash is kept even on a conflict, so the same outside change is not raised twice.
        _diskHash = hash;
        if (_dirty)
        {
            Conflict = true;
            ConflictRaised?.Invoke();
            return;
        }
        Reload(bytes);
    }

    /// <summary>Drops the edits here for the file as it is on disk.</summary>
    public void ResolveConflictReload()
    {
        Conflict = false;
        try
        {
            Reload(File.ReadAllBytes(FilePath));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Error(string.Format(Strings.FileOpenFailed, Path.GetFileName(FilePath), ex.Message));
        }
    }

    /// <summary>Writes the edits here over the outside change (which is kept as a backup).</summary>
    public void ResolveConflictOverwrite()
    {
        Conflict = false;
        // Nothing can be written here, so Changed only shows that the conflict is gone; the edits
        // stay unsaved.
        if (IsReadOnly) RaiseChanged();
        else Save();
    }

    /// <summary>
    /// When this comes from CheckForExternalChange, _diskHash already holds the new hash, so
    /// content that fails to parse is reported once and not again until it changes.
    /// </summary>
    private void Reload(byte[] bytes)
    {
        try
        {
            // Before Replace raises Changed, so its handlers see the file's state as it now is.
            IsReadOnly = new FileInfo(FilePath).IsReadOnly;
            Replace(Parse(bytes), bytes);
            Info(string.Format(Strings.FileReloaded, DisplayName));
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            Error(string.Format(Strings.FileOpenFailed, Path.GetFileName(FilePath), ex.Message));
        }
    }

    /// <summary>Puts a tree read from the file in place: nothing unsaved, no history.</summary>
    private void Replace(List<ConnectionItem> items, byte[]? bytes)
    {
        // A save still pending would write the tree just replaced over the file that was read.
        _saveTimer.Change(Timeout.Infinite, Timeout.Infinite);
        _items = items;
        _dirty = false;
        Conflict = false;
        // Null bytes keep the previous hash; CreateFile sets its own right after.
        if (bytes is not null) _diskHash = SHA256.HashData(bytes);
        ClearHistory();
        RaiseChanged();
        Reloaded?.Invoke();
    }

    private void Save()
    {
        if (Write(FilePath, _items) is not { } hash) return;
        _diskHash = hash;
        _dirty = false;
        Saved?.Invoke();
        RaiseChanged();
    }

    /// <summary>Writes items to a file, keeping a backup of what it held. Returns the content's hash, or null (and ErrorRaised).</summary>
    private byte[]? Write(string path, List<ConnectionItem> items)
    {
        // Every file is written as version 1.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new ConnectionFile(1, items), Json);
        try
        {
            // The backup is taken first; if it throws, the file is not written and null is
            // returned.
            Backups.Keep(path);
            AtomicFile.Write(path, bytes);
            // This is the hash of the exact bytes written, which is what CheckForExternalChange
            // compares with what it reads back.
            return SHA256.HashData(bytes);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Error(string.Format(Strings.FileSaveFailed, Path.GetFileNameWithoutExtension(path), ex.Message));
            return null;
        }
    }

    /// <summary>
    /// JSON that is a bare null, or that has no Items, throws like malformed JSON so callers handle
    /// both the same way.
    /// </summary>
    private static List<ConnectionItem> Parse(byte[] bytes) =>
        JsonSerializer.Deserialize<ConnectionFile>(bytes, Json)?.Items ?? throw new JsonException(Strings.FileNotConnections);

    private void StartWatching()
    {
        StopWatching();
        // With no watcher, outside changes are still found by the check run before each save.
        if (!_watch || Path.GetDirectoryName(FilePath) is not { } directory || !Directory.Exists(directory)) return;
        _watcher = new FileSystemWatcher(directory, Path.GetFileName(FilePath))
        {
            NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.Size,
        };
        // Wait until the writer is done; the check itself runs on the UI thread.
        FileSystemEventHandler settle = (_, _) => _watchTimer.Change(_settleMs, Timeout.Infinite);
        // Every event restarts the timer, so a burst of writes leads to one check _settleMs after
        // the last of them.
        _watcher.Changed += settle;
        _watcher.Created += settle;
        // Renamed has its own handler type, so it is wrapped. It catches a file replaced by
        // renaming another over it.
        _watcher.Renamed += (s, e) => settle(s, e);
        _watcher.EnableRaisingEvents = true;
    }

    private void StopWatching()
    {
        _watcher?.Dispose();
        _watcher = null;
    }
}
