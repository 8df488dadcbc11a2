using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace MRemoteWin.Core;

// Tree edits, undo/redo and the program's own clipboard.
public sealed partial class ConnectionStore
{
    /// <summary>
    /// Past 100 steps the oldest is dropped.
    /// </summary>
    private const int HistoryLimit = 100;

    /// <summary>The tree as it was before an edit, and the item to show when it is undone or redone.</summary>
    private sealed record Step(List<ConnectionItem> Before, Guid? Focus);

    private readonly List<Step> _undo = [];
    private readonly List<Step> _redo = [];
    /// <summary>The item whose property edits currently merge into one undo step.</summary>
    private Guid? _coalescing;
    /// <summary>
    /// Holds clones, so tree edits after Copy do not change what Paste adds.
    /// </summary>
    private List<ConnectionItem> _clipboard = [];

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;
    public bool CanPaste => _clipboard.Count > 0;

    /// <summary>Adds an item into the selected folder, or beside the selected connection, or at the end.</summary>
    public Guid Create(ConnectionItem item, Guid? selectedId)
    {
        // Recorded before the change: each step keeps the tree as it was before.
        Record(item.Id);
        var (list, index) = InsertionPoint(selectedId);
        list.Insert(index, item);
        Edited();
        return item.Id;
    }

    public void Rename(Guid id, string name)
    {
        name = name.Trim();
        // An unknown id, empty name or unchanged name makes no undo step.
        if (Item(id) is not { } item || name.Length == 0 || name == item.Name) return;
        Record(id);
        item.Name = name;
        Edited();
    }

    /// <summary>Puts a copy with new ids (passwords included) right after the item; returns the copy's id.</summary>
    public Guid? Duplicate(Guid id)
    {
        if (Item(id) is not { } item) return null;
        var ids = new Dictionary<Guid, Guid>();
        var copy = Fresh(item, ids);
        Record(copy.Id);
        var siblings = SiblingsOf(id);
        siblings.Insert(siblings.IndexOf(item) + 1, copy);
        // ids maps every item of the copied subtree to its copy, for the password copy.
        CopyPasswords(ids);
        Edited();
        return copy.Id;
    }

    public void Delete(Guid id) => DeleteMany([id]);

    /// <summary>Removes the items (a folder with all it holds) as one undo step.
    /// Their passwords stay in the vault, so an undo gets them back.</summary>
    public void DeleteMany(IEnumerable<Guid> ids)
    {
        // A folder and an item inside it count once; the folder takes its contents along. No known
        // ids means no undo step.
        var doomed = TopMost(ids);
        if (doomed.Count == 0) return;
        Record(doomed[0].Id);
        foreach (var item in doomed) SiblingsOf(item.Id).Remove(item);
        Edited();
    }

    public void MoveTo(Guid id, Guid? parent, int index) => MoveMany([id], parent, index);

    /// <summary>Moves the items into <paramref name="parent"/> (null: the top level) before the item now at
    /// <paramref name="index"/> there (past the end: last). A folder never moves into itself.</summary>
    public void MoveMany(IEnumerable<Guid> ids, Guid? parent, int index)
    {
        var moving = TopMost(ids);
        // Null parent means the top level; an unknown or non-folder parent gives null and nothing
        // moves. A folder with no children list gets an empty one.
        var target = parent is { } p ? Item(p) is { IsFolder: true } folder ? folder.Children ??= [] : null : _items;
        if (moving.Count == 0 || target is null) return;
        // A folder dropped into itself or below itself would leave the tree, so the move is
        // refused.
        if (parent is { } pid && moving.Any(m => m.Id == pid || ConnectionTree.Descendants(m).Any(d => d.Id == pid))) return;
        Record(moving[0].Id);
        // The anchor is found before removal, skipping moving items, because removal shifts
        // indexes: moving A to index 2 in A B C D anchors at C and gives B A C D. A negative index
        // means the start.
        var anchor = target.Skip(Math.Max(index, 0)).FirstOrDefault(i => !moving.Contains(i));
        foreach (var item in moving) SiblingsOf(item.Id).Remove(item);
        target.InsertRange(anchor is null ? target.Count : target.IndexOf(anchor), moving);
        Edited();
    }

    /// <summary>Keeps copies of the items for <see cref="Paste"/>.</summary>
    public void Copy(IEnumerable<Guid> ids) => _clipboard = TopMost(ids).Select(i => i.Clone()).ToList();

    /// <summary>Adds the copied items, with new ids and their passwords, where <see cref="Create"/> would; returns their ids.</summary>
    public IReadOnlyList<Guid> Paste(Guid? selectedId)
    {
        if (_clipboard.Count == 0) return [];
        var ids = new Dictionary<Guid, Guid>();
        // Fresh ids on each paste, so the same clipboard can be pasted again without duplicate
        // ids.
        var pasted = _clipboard.Select(c => Fresh(c, ids)).ToList();
        Record(pasted[0].Id);
        var (list, index) = InsertionPoint(selectedId);
        list.InsertRange(index, pasted);
        CopyPasswords(ids);
        Edited();
        return pasted.Select(p => p.Id).ToList();
    }

    /// <summary>The folder a sort of the selection applies to: the selected folder, else the selected item's folder (null: the top level).</summary>
    public Guid? TargetFolder(Guid? selectedId)
    {
        if (selectedId is not { } id || Item(id) is not { } item) return null;
        if (item.IsFolder) return id;
        var path = ConnectionTree.Path(_items, id);
        // The path ends with the item, so the entry before it is its folder; a path of one means
        // the top level.
        return path.Count > 1 ? path[^2].Id : null;
    }

    /// <summary>Orders a folder (null: the top level) by name, and with <paramref name="recursive"/> every folder below it.</summary>
    public void Sort(Guid? folderId, bool recursive)
    {
        // An unknown folder, or one with no children list, is left alone with no undo step.
        if (folderId is { } id && Item(id)?.Children is null) return;
        Record(folderId);
        SortList(folderId is { } f ? Item(f)!.Children! : _items, recursive);
        Edited();

        static void SortList(List<ConnectionItem> list, bool recursive)
        {
            // OrderBy is stable, so items with equal names keep their order.
            var sorted = list.OrderBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
            // Refilled in place, because the parent folder holds this same list.
            list.Clear();
            list.AddRange(sorted);
            if (recursive)
                foreach (var child in list.Where(c => c.Children is not null)) SortList(child.Children!, true);
        }
    }

    /// <summary>Opens or closes a folder. Not an undo step; a read-only file does not count it as unsaved.</summary>
    public void SetExpanded(Guid id, bool expanded) => SetExpandedMany([id], expanded);

    public void SetExpandedMany(IEnumerable<Guid> ids, bool expanded)
    {
        var changed = false;
        foreach (var id in ids)
            if (Item(id) is { IsFolder: true } folder && folder.IsExpanded != expanded)
            {
                folder.IsExpanded = expanded;
                changed = true;
            }
        // No Record: opening a folder is not an undo step.
        if (changed) Edited(quiet: true);
    }

    public void SetColor(Guid id, ItemColor? color) => Restyle(id, item => item.Color = color);

    public void SetIcon(Guid id, ItemIcon? icon) => Restyle(id, item => item.Icon = icon);

    private void Restyle(Guid id, Action<ConnectionItem> change)
    {
        if (Item(id) is not { } item) return;
        Record(id);
        change(item);
        Edited();
    }

    /// <summary>Copies an edited copy's properties onto the stored item (its children, expansion,
    /// colour and icon stay: those change only through SetColor and SetIcon). With <paramref name="coalesce"/>, a run of edits to one item is one undo step.</summary>
    public void UpdateProperties(ConnectionItem changed, bool coalesce)
    {
        if (Item(changed.Id) is not { } item) return;
        // With coalesce, no new step is made while the previous one was for this same item.
        Record(item.Id, coalesce);
        item.Name = changed.Name;
        item.Host = changed.Host;
        item.Port = changed.Port;
        item.Proto = changed.Proto;
        item.DescriptionText = changed.DescriptionText;
        item.ExtApp = changed.ExtApp;
        item.Panel = changed.Panel;
        item.Username = changed.Username;
        item.Domain = changed.Domain;
        item.InheritUsername = changed.InheritUsername;
        item.InheritDomain = changed.InheritDomain;
        item.InheritPassword = changed.InheritPassword;
        // Copies, so the stored item shares no settings object with the edited copy.
        item.Rdp = changed.Rdp.Clone();
        item.Ssh = changed.Ssh with { };
        Edited();
    }

    /// <summary>Takes the last edit back; returns the item to show.</summary>
    public Guid? Undo() => Travel(_undo, _redo);

    /// <summary>Makes the last undone edit again; returns the item to show.</summary>
    public Guid? Redo() => Travel(_redo, _undo);

    private Guid? Travel(List<Step> from, List<Step> to)
    {
        if (from.Count == 0) return null;
        var step = from[^1];
        from.RemoveAt(from.Count - 1);
        // The current tree goes to the opposite list with the same focus, so the move can be
        // reversed.
        to.Add(step with { Before = Snapshot() });
        // The next property edit starts a new step, not a merge into the undone one.
        _coalescing = null;
        // Folders keep how they are open now: expanding is not an edit.
        var open = AllItems().Where(i => i.IsFolder).ToDictionary(i => i.Id, i => i.IsExpanded);
        // The stored list becomes the live tree; it was removed from the history above, so no step
        // still shares it.
        _items = step.Before;
        foreach (var folder in AllItems().Where(i => i.IsFolder))
            if (open.TryGetValue(folder.Id, out var expanded)) folder.IsExpanded = expanded;
        Edited();
        return step.Focus;
    }

    /// <summary>Keeps the tree as it is now for undo, before an edit.</summary>
    private void Record(Guid? focus, bool coalesce = false)
    {
        // Any Record without coalesce, or for another item, ends the merge.
        if (coalesce && _coalescing == focus) return;
        _coalescing = coalesce ? focus : null;
        _undo.Add(new Step(Snapshot(), focus));
        if (_undo.Count > HistoryLimit) _undo.RemoveAt(0);
        // A new edit makes the undone steps unreachable, so redo is cleared.
        _redo.Clear();
    }

    private void ClearHistory()
    {
        _undo.Clear();
        _redo.Clear();
        _coalescing = null;
    }

    /// <summary>Marks the tree changed: unsaved until the save shortly after. A quiet change
    /// (a folder opened) is not counted as unsaved in a file that cannot be saved.</summary>
    private void Edited(bool quiet = false)
    {
        // A read-only file still counts a real edit as unsaved but never starts the save timer.
        if (!quiet || !IsReadOnly)
        {
            _dirty = true;
            // Change restarts the timer, so a burst of edits saves once, SaveDelayMs after the
            // last.
            if (!IsReadOnly) _saveTimer.Change(SaveDelayMs, Timeout.Infinite);
        }
        RaiseChanged();
    }

    /// <summary>
    /// Clones, so later edits to the live tree do not alter recorded steps.
    /// </summary>
    private List<ConnectionItem> Snapshot() => _items.Select(i => i.Clone()).ToList();

    private IEnumerable<ConnectionItem> AllItems() => _items.SelectMany(i => ConnectionTree.Descendants(i).Prepend(i));

    /// <summary>Where a new item goes: into the selected folder (opened), beside the selected connection, or at the end.</summary>
    private (List<ConnectionItem> List, int Index) InsertionPoint(Guid? selectedId)
    {
        if (selectedId is not { } id || Item(id) is not { } selected) return (_items, _items.Count);
        if (selected.IsFolder)
        {
            // Opened so the new item shows.
            selected.IsExpanded = true;
            var children = selected.Children ??= [];
            return (children, children.Count);
        }
        var siblings = SiblingsOf(id);
        return (siblings, siblings.IndexOf(selected) + 1);
    }

    private List<ConnectionItem> SiblingsOf(Guid id)
    {
        var path = ConnectionTree.Path(_items, id);
        // The item sits in its folder's list, so Children is set.
        return path.Count > 1 ? path[^2].Children! : _items;
    }

    /// <summary>The items with these ids that are not inside another of them, in tree order.</summary>
    private List<ConnectionItem> TopMost(IEnumerable<Guid> ids)
    {
        // Duplicate and unknown ids are ignored.
        var wanted = ids.ToHashSet();
        var found = new List<ConnectionItem>();
        Walk(_items);
        return found;

        void Walk(IEnumerable<ConnectionItem> items)
        {
            foreach (var item in items)
                if (wanted.Contains(item.Id)) found.Add(item);
                else if (item.Children is { } children) Walk(children);
        }
    }

    /// <summary>A deep copy with new ids; <paramref name="ids"/> gets each old id's new one.</summary>
    private static ConnectionItem Fresh(ConnectionItem source, Dictionary<Guid, Guid> ids)
    {
        // Cloned first, so the source keeps its ids.
        var copy = source.Clone();
        foreach (var item in ConnectionTree.Descendants(copy).Prepend(copy))
        {
            var old = item.Id;
            item.Id = Guid.NewGuid();
            ids[old] = item.Id;
        }
        return copy;
    }
}
