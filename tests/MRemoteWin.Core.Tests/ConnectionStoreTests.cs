/*
 * Exercises the connection store through the calls the program makes, on real files in a temp
 * folder for each test. NewStore points the app paths at that folder and its store subfolder, and
 * supplies an in-memory vault key store and in-memory trust. Store() passes the queue's Add as the
 * dispatch callback, so any work the store hands off stays queued until Pump runs it and plays the
 * UI thread. Every store a test makes is recorded so Dispose can dispose it before the folder is
 * deleted.
 */
using System.Collections.Concurrent;
using MRemoteWin.Core;

namespace MRemoteWin.Core.Tests;

/// <summary>The store through the calls the program makes, on real files in a temp folder.</summary>
public sealed class ConnectionStoreTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets a folder of its own.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("mrm-store-").FullName;
    /// <summary>What the store hands to the UI thread; the test plays that thread.</summary>
    private readonly BlockingCollection<Action> _ui = [];
    /// <summary>
    /// Stores made through Store(), kept so Dispose can dispose them before the folder is deleted.
    /// </summary>
    private readonly List<ConnectionStore> _stores = [];

    public void Dispose()
    {
        foreach (var store in _stores) store.Dispose();
        // Attributes are reset first because a test marks files read-only, and a recursive
        // Directory.Delete fails on read-only files.
        foreach (var file in Directory.GetFiles(_dir, "*", SearchOption.AllDirectories)) File.SetAttributes(file, FileAttributes.Normal);
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Static and internal so other tests can build a store over a folder of their own; when no key
    /// store is given, an in-memory one is used.
    /// </summary>
    internal static ConnectionStore NewStore(string dir, Action<Action> dispatch, bool watch = false, IVaultKeyStore? keys = null) =>
        new(AppPaths.Create(dir, Path.Combine(dir, "store")), keys ?? new MemoryVaultKeyStore(), ConnectionTrust.InMemory(), dispatch, watch, 100);

    private ConnectionStore Store(bool watch = false)
    {
        // The dispatch callback only queues the action, so anything the store hands off, such as a
        // delayed save, waits until the test pumps.
        var store = NewStore(_dir, _ui.Add, watch);
        _stores.Add(store);
        return store;
    }

    /// <summary>Runs what the store dispatched until <paramref name="done"/> holds.</summary>
    private void Pump(Func<bool> done)
    {
        // The ten-second deadline stops a condition that never holds from hanging the test.
        var until = DateTime.UtcNow.AddSeconds(10);
        while (!done() && DateTime.UtcNow < until)
            if (_ui.TryTake(out var action, 50)) action();
        // Checked once more after the loop, because a timeout also ends the loop and must fail
        // here.
        Assert.True(done());
    }

    private static string[] Names(IEnumerable<ConnectionItem> items) => items.Select(i => i.Name).ToArray();

    [Fact]
    public void TreeEditsUndoAndRedo()
    {
        var store = Store();
        var folder = store.Create(ConnectionItem.Folder("Servers"), null);
        var b = store.Create(new ConnectionItem("b", ConnectionProtocol.SSH), folder);
        var a = store.Create(new ConnectionItem("a", ConnectionProtocol.RDP), b);   // beside b
        var sub = store.Create(ConnectionItem.Folder("Sub"), folder);
        var c = store.Create(new ConnectionItem("c", ConnectionProtocol.VNC), sub);
        // Children keep creation order, and a, created beside b, goes right after it.
        Assert.Equal(["b", "a", "Sub"], Names(store.Item(folder)!.Children!));
        // Only direct children are counted here: Servers holds b, a and Sub, so 3, while c lies
        // inside Sub, which counts 1.
        Assert.Equal(3, store.FolderCounts[folder]);
        Assert.Equal(1, store.FolderCounts[sub]);

        store.Rename(a, "z");
        // TargetFolder of b is Servers, so the sort orders its direct children, and the renamed z
        // moves after Sub.
        store.Sort(store.TargetFolder(b), recursive: false);
        Assert.Equal(["b", "Sub", "z"], Names(store.Item(folder)!.Children!));
        // Undo returns the id the undone step touched: first the sort reports the folder, then the
        // rename reports a.
        Assert.Equal(folder, store.Undo());
        Assert.Equal(a, store.Undo());
        Assert.Equal(["b", "a", "Sub"], Names(store.Item(folder)!.Children!));
        // Redo replays the steps in their first order, returning the same ids.
        Assert.Equal(a, store.Redo());
        Assert.Equal(folder, store.Redo());
        Assert.Equal(["b", "Sub", "z"], Names(store.Item(folder)!.Children!));

        store.MoveMany([c, b], null, 0);                       // out of the folder, before it
        // Although passed as c then b, the items land in tree order, b before c, at the top of the
        // root.
        Assert.Equal(["b", "c", "Servers"], Names(store.Items));
        store.MoveTo(folder, sub, 0);                           // never into itself
        // The root still holds three items, so moving the folder into its own subfolder was
        // refused.
        Assert.Equal(3, store.Items.Count);
        // The refused move added no undo step, so this Undo reverts the MoveMany, which reports b.
        Assert.Equal(b, store.Undo());
        Assert.Equal(["Servers"], Names(store.Items));

        // Duplicate copies the folder with its children and places the copy next to the original.
        var copy = store.Duplicate(sub)!.Value;
        Assert.Equal(["b", "Sub", "Sub", "z"], Names(store.Item(folder)!.Children!));
        Assert.NotEqual(c, store.Item(copy)!.Children![0].Id);
        // Deleting c along with the folder that holds it and that folder's copy is one step, and
        // the overlap causes no error.
        store.DeleteMany([sub, c, copy]);
        Assert.Equal(["b", "z"], Names(store.Item(folder)!.Children!));
        // One Undo brings all three back, c included.
        store.Undo();
        Assert.Equal(c, store.Item(c)!.Id);

        store.Copy([b, folder]);                                // the folder holds b: copied once
        var pasted = store.Paste(null);
        // Paste returns only the new top-level ids; b was inside the copied folder, so one id
        // comes back.
        Assert.Single(pasted);
        Assert.Equal(["Servers", "Servers"], Names(store.Items));
        // The pasted children carry new ids, none shared with the original folder.
        Assert.DoesNotContain(store.Item(pasted[0])!.Children!, i => store.Item(folder)!.Children!.Any(o => o.Id == i.Id));
        // Undoing a paste reports the pasted id and removes that item.
        Assert.Equal(pasted[0], store.Undo());
        Assert.Null(store.Item(pasted[0]));

        // A run of property edits to one item is one step.
        var edit = store.Item(b)!.Clone();
        edit.Host = "h1";
        // With true as the second argument, this edit and the next one to the same item merge into
        // one undo step.
        store.UpdateProperties(edit, true);
        edit.Host = "h12";
        store.UpdateProperties(edit, true);
        // One Undo goes past both edits, from h12 back to the empty host.
        store.Undo();
        Assert.Equal("", store.Item(b)!.Host);
        Assert.True(store.CanRedo);
        store.SetColor(b, ItemColor.Red);
        // Any new edit, here a colour, clears the redo history.
        Assert.False(store.CanRedo);
        store.UpdateProperties(edit, true);                     // a copy taken before keeps the colour
        Assert.Equal(ItemColor.Red, store.Item(b)!.Color);
    }

    [Fact]
    public void EditsSaveThemselvesAndReopenTheSameTree()
    {
        var store = Store();
        var folder = store.Create(ConnectionItem.Folder("F"), null);
        var item = new ConnectionItem("web", ConnectionProtocol.SSH) { Host = "h", Port = 2222, Icon = ItemIcon.Cloud };
        item.Ssh.JumpHost = "jump";
        store.Create(item, folder);
        // The clone leaves the stored item untouched until UpdateProperties applies it.
        var edit = store.Item(item.Id)!.Clone();                  // as the properties panel edits
        (edit.Rdp.ColorDepth, edit.Ssh.UseAgent) = (16, false);
        store.UpdateProperties(edit, true);
        // The edit only marks the store unsaved; the save itself is dispatched and runs when Pump
        // takes it.
        Assert.True(store.HasUnsavedChanges);
        Pump(() => !store.HasUnsavedChanges);                      // the save shortly after
        // The file is indented JSON with the protocol written by its name.
        Assert.Contains("\"Proto\": \"SSH\"", File.ReadAllText(store.FilePath));

        // A second store on the same folder opens the same file and rebuilds the tree, nested SSH
        // and RDP options included.
        var reopened = Store();
        Assert.Equal(store.FilePath, reopened.FilePath);
        var back = reopened.Item(item.Id)!;
        Assert.Equal(("web", "h", 2222, ItemIcon.Cloud, "jump", 16, false), (back.Name, back.Host, back.Port, back.Icon, back.Ssh.JumpHost, back.Rdp.ColorDepth, back.Ssh.UseAgent));
        // Path lists the chain from the root down, so its first element is the folder.
        Assert.Equal(folder, ConnectionTree.Path(reopened.Items, item.Id)[0].Id);
        // A freshly opened file starts with no undo history.
        Assert.False(reopened.CanUndo);

        // Open returns false for a missing file.
        Assert.False(reopened.Open(Path.Combine(_dir, "missing.json")));
        File.WriteAllText(Path.Combine(_dir, "bad.json"), "{ not json");
        string? error = null;
        reopened.ErrorRaised += e => error = e;
        // Unparseable JSON also fails, raising ErrorRaised with the message that LastError then
        // holds, while the tree loaded before is kept.
        Assert.False(reopened.Open(Path.Combine(_dir, "bad.json")));
        Assert.NotNull(error);
        Assert.Equal(error, reopened.LastError);
        Assert.NotNull(reopened.Item(item.Id));                    // the tree stays
    }

    [Fact]
    public void SaveAsImportAndExport()
    {
        var store = Store();
        var a = store.Create(new ConnectionItem("a", ConnectionProtocol.RDP), null);
        var other = Path.Combine(_dir, "other.json");
        // SaveAs moves the store to the new path, names it after the file without its extension,
        // and clears the unsaved flag.
        Assert.True(store.SaveAs(other));
        Assert.Equal(other, store.FilePath);
        Assert.Equal("other", store.DisplayName);
        Assert.False(store.HasUnsavedChanges);

        var exported = Path.Combine(_dir, "a.json");
        // Export writes one item to its own file; ImportFile reads it back inside a folder, here
        // named a, and returns that folder's id.
        Assert.True(store.Export(a, exported));
        var folder = store.ImportFile(exported)!.Value;
        var imported = store.Item(folder)!;
        Assert.Equal("a", imported.Name);
        Assert.Equal("a", imported.Children![0].Name);
        Assert.NotEqual(a, imported.Children[0].Id);           // its id was taken already
        // A missing file gives null rather than a folder id.
        Assert.Null(store.ImportFile(Path.Combine(_dir, "none.json")));

        // CreateFile switches to an empty tree at the new path, named after that file.
        Assert.True(store.CreateFile(Path.Combine(_dir, "new.json")));
        Assert.Empty(store.Items);
        Assert.Equal("new", store.DisplayName);
    }

    [Fact]
    public void OutsideChangesReloadOrConflict()
    {
        // Only this store watches the file; the other store meets changes only through explicit
        // checks.
        var store = Store(watch: true);
        store.Create(new ConnectionItem("mine", ConnectionProtocol.RDP), null);
        store.SaveNow();
        var reloaded = 0;
        store.Reloaded += () => reloaded++;
        // Gives the watcher time to see this store's own save, then drains the queue, so a reload
        // raised by that save would be counted.
        Thread.Sleep(300);
        Pump(() => _ui.Count == 0);
        Assert.Equal(0, reloaded);                               // own writes are not outside changes

        var outside = Store();                                   // another instance on the same file
        outside.Create(new ConnectionItem("theirs", ConnectionProtocol.SSH), null);
        outside.SaveNow();
        Pump(() => reloaded == 1);                               // through the watcher
        // The reload brings the other store's item into this one.
        Assert.Equal(["mine", "theirs"], Names(store.Items));

        var conflicts = 0;
        store.ConflictRaised += () => conflicts++;
        // Both sides now have edits: this store's rename is unsaved, while the other's is saved
        // below.
        store.Rename(store.Items[0].Id, "mine2");
        outside.Rename(outside.Items[1].Id, "theirs2");
        outside.SaveNow();
        // Unsaved local edits against a changed file raise a conflict instead of a reload.
        store.CheckForExternalChange();
        Assert.True(store.Conflict);
        Assert.Equal(1, conflicts);
        store.FlushPendingSave();                                // no save over theirs meanwhile
        Assert.Contains("theirs2", File.ReadAllText(store.FilePath));
        // Overwrite writes this store's tree over the file and clears the conflict.
        store.ResolveConflictOverwrite();
        Assert.False(store.Conflict);
        Assert.Contains("mine2", File.ReadAllText(store.FilePath));

        outside.CheckForExternalChange();                        // clean: just reloads
        Assert.Equal(["mine2", "theirs"], Names(outside.Items));
        outside.Rename(outside.Items[1].Id, "theirs3");
        store.Rename(store.Items[0].Id, "mine3");
        outside.SaveNow();
        store.CheckForExternalChange();
        Assert.True(store.Conflict);
        // Reloading drops the local rename to mine3 and takes the file's tree, leaving nothing
        // unsaved.
        store.ResolveConflictReload();
        Assert.Equal(["mine2", "theirs3"], Names(store.Items));
        Assert.False(store.HasUnsavedChanges);

        store.Rename(store.Items[0].Id, "mine4");                // the pending save comes before the watcher
        outside.Rename(outside.Items[1].Id, "theirs4");
        outside.SaveNow();
        // The flush meets the outside save first, so it raises the conflict and leaves their file
        // as it is.
        store.FlushPendingSave();
        Assert.True(store.Conflict);
        Assert.Contains("theirs4", File.ReadAllText(store.FilePath));
    }

    [Fact]
    public void ReadOnlyFileKeepsEditsUnsaved()
    {
        var path = Path.Combine(_dir, "ro.json");
        var store = Store();
        store.CreateFile(path);
        var folder = store.Create(ConnectionItem.Folder("F"), null);
        store.SaveNow();
        // Marked read-only after the save, then reopened so the store reads the attribute.
        File.SetAttributes(path, FileAttributes.ReadOnly);
        Assert.True(store.Open(path));
        Assert.True(store.IsReadOnly);
        store.SetExpandedMany([folder], true);                  // opening a folder is no unsaved edit
        Assert.True(store.Item(folder)!.IsExpanded);
        Assert.False(store.HasUnsavedChanges);
        store.Create(new ConnectionItem("x", ConnectionProtocol.RDP), null);
        string? error = null;
        store.ErrorRaised += e => error = e;
        // Both the queued save and a direct save fail on the read-only file; the error is raised
        // and the edits stay unsaved.
        store.FlushPendingSave();
        store.SaveNow();
        Assert.True(store.HasUnsavedChanges);
        Assert.NotNull(error);
        Assert.DoesNotContain("\"x\"", File.ReadAllText(path));
        var rw = Path.Combine(_dir, "rw.json");
        // Saving to a writable path clears the read-only state.
        Assert.True(store.SaveAs(rw));
        Assert.False(store.IsReadOnly);
        bool? seen = null;                                       // the title reads it on Changed
        store.Changed += () => seen = store.IsReadOnly;
        // Overwritten from outside and marked read-only, so the check reloads it and IsReadOnly is
        // already true when Changed fires.
        File.WriteAllText(rw, "{\"Version\": 1, \"Items\": []}");
        File.SetAttributes(rw, FileAttributes.ReadOnly);
        store.CheckForExternalChange();
        Assert.True(seen);
    }

    [Fact]
    public void BackupIsKeptBeforeEachOverwrite()
    {
        var store = Store();
        store.Create(new ConnectionItem("one", ConnectionProtocol.RDP), null);
        store.SaveNow();
        var first = File.ReadAllText(store.FilePath);
        store.Create(new ConnectionItem("two", ConnectionProtocol.RDP), null);
        store.SaveNow();
        // The second save overwrote the file, so one backup holds what the first save wrote, kept
        // under the data folder.
        var backups = store.Backups.List(store.FilePath);
        Assert.Single(backups);
        Assert.Equal(first, File.ReadAllText(backups[0].Path));
        Assert.StartsWith(store.Paths.DataDirectory, backups[0].Path);
    }

    [Fact]
    public void LegacyDataIsCarriedOverOnce()
    {
        var legacy = Path.Combine(_dir, "mRemoteWin");
        Directory.CreateDirectory(Path.Combine(legacy, "logs"));
        File.WriteAllText(Path.Combine(legacy, "settings.json"), "{}");
        File.WriteAllText(Path.Combine(legacy, "logs", "a.log"), "x");
        // With no store override the data folder is the program's own folder under the base path.
        var paths = AppPaths.Create(_dir, null);
        Assert.EndsWith("mRemoteFG", paths.DataDirectory);
        // The first run copies the legacy folder, subfolders included, and returns true.
        Assert.True(LegacyImport.Run(legacy, paths.DataDirectory));
        Assert.Equal("x", File.ReadAllText(Path.Combine(paths.LogsDirectory, "a.log")));
        File.WriteAllText(Path.Combine(legacy, "settings.json"), "{\"changed\":1}");
        // A second run copies nothing and returns false, so later changes to the legacy settings
        // are not carried over.
        Assert.False(LegacyImport.Run(legacy, paths.DataDirectory));
        Assert.Equal("{}", File.ReadAllText(paths.SettingsPath));

        // The settings the start reads (language, theme, log level): missing keys are the defaults (SettingsTests saves and breaks them).
        Assert.Equal(new Platform.AppSettings(), Platform.AppSettings.Load(paths.SettingsPath));
        var test = AppPaths.Create(_dir, "store");                  // MRM_STORE_PATH
        Assert.True(test.IsTestStore);
        // A relative override is resolved against the current directory, not the base folder.
        Assert.Equal(Path.GetFullPath("store"), test.DataDirectory);
        // A blank override counts as none.
        Assert.False(AppPaths.Create(_dir, " ").IsTestStore);
    }

    [Fact]
    public void FileHistoryLaunchOrderAndRecentList()
    {
        var settings = Path.Combine(_dir, "settings.json");
        var (one, two) = (Path.Combine(_dir, "one.json"), Path.Combine(_dir, "two.json"));
        var store = Store();
        var defaultFile = store.FilePath;
        store.CreateFile(one);
        store.CreateFile(two);
        // The recent list is kept in the given settings file, so a later FileHistory on it sees
        // the same list.
        var history = new FileHistory(settings);
        history.Launch(Store(), null);                           // nothing used yet: the store's own file
        Assert.Empty(history.Recent);
        history.Opened(one);
        history.Opened(two);
        // Opening one again moves it to the front with no duplicate.
        history.Opened(one);
        Assert.Equal([one, two], history.Recent);

        var next = Store();
        var again = new FileHistory(settings);
        again.Launch(next, null);                                // the last file used
        Assert.Equal(one, next.FilePath);
        again.Launch(next, two);                                 // the command line wins
        Assert.Equal(two, next.FilePath);
        // The command-line file goes to the front of the recent list too.
        Assert.Equal([two, one], again.Recent);

        File.Delete(two);
        var changed = 0;
        var third = new FileHistory(settings);
        third.Changed += () => changed++;
        var fresh = Store();
        third.Launch(fresh, null);                               // the last file is gone: the store's own
        Assert.Equal(defaultFile, fresh.FilePath);
        // Remove and Clear each raise Changed once, giving 2, while the Launch that fell back to
        // the default file raised none.
        third.Remove(two);
        Assert.Equal([one], third.Recent);
        third.Clear();
        // Clear is saved, so a new history on the same file starts empty.
        Assert.Empty(new FileHistory(settings).Recent);
        Assert.Equal(2, changed);
    }
}
