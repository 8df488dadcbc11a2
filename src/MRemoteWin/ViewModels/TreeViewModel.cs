/*
 * Mirrors the connection store as a flat list of visible rows, a list of search hits and a
 * multi-selection over both. Sync runs at construction and on every store Changed event: it walks
 * the items, reuses or creates one node per id, drops nodes whose ids vanished, patches Rows in
 * place, then prunes the selection to what is still shown. Clicks, keyboard moves, Select and hit
 * navigation all funnel into SetSelection, which sets node flags, the anchor and Selected, and
 * raises SelectionChanged only when the set or the primary node differs.
 */
using System.Collections.ObjectModel;
using MRemoteWin.Core;

namespace MRemoteWin.ViewModels;

public sealed class TreeViewModel : ObservableObject
{
    /// <summary>
    /// Nodes are cached by id and reused across syncs, so Rows patching and the selection can
    /// compare nodes by reference.
    /// </summary>
    private readonly Dictionary<Guid, TreeNodeViewModel> _nodes = [];
    private TreeNodeViewModel? _anchor;
    private string _query = "";
    /// <summary>
    /// Replaced by SetOpen and reapplied in Walk, so nodes created later get their open flag too.
    /// </summary>
    private IReadOnlySet<Guid> _open = new HashSet<Guid>();
    private readonly List<TreeNodeViewModel> _selection = [];

    public TreeViewModel(ConnectionStore store)
    {
        Store = store;
        store.Changed += Sync;
        Sync();
    }

    public ConnectionStore Store { get; }
    public ObservableCollection<TreeNodeViewModel> Rows { get; } = [];
    public ObservableCollection<SearchHitViewModel> Hits { get; } = [];

    public bool IsSearching => _query.Trim().Length > 0;

    /// <summary>The keyboard-highlighted hit, separate from the selected node so arrows
    /// walk hits without moving focus out of the box.</summary>
    public SearchHitViewModel? SelectedHit { get; private set; }

    public TreeNodeViewModel? Selected { get; private set; }
    /// <summary>
    /// Ordered by row position; while searching, selected nodes missing from Rows, such as ones
    /// inside collapsed folders, follow in selection order.
    /// </summary>
    public IReadOnlyList<Guid> SelectedIds =>
        [.. Rows.Where(_selection.Contains).Concat(IsSearching ? _selection.Where(n => !Rows.Contains(n)) : []).Select(r => r.Id)];
    public event Action? SelectionChanged;
    public event Action<Guid>? RevealRequested;

    public string Query
    {
        get => _query;
        set
        {
            if (!Set(ref _query, value)) return;
            RefreshHits();
            OnPropertyChanged(nameof(IsSearching));
        }
    }

    public TreeNodeViewModel? Node(Guid id) => _nodes.GetValueOrDefault(id);

    public void SetOpen(IReadOnlySet<Guid> ids)
    {
        _open = ids;
        foreach (var (id, node) in _nodes) node.IsOpen = ids.Contains(id);
    }

    public void Sync()
    {
        var seen = new HashSet<Guid>();
        var rows = new List<TreeNodeViewModel>();
        Walk(Store.Items, 0, seen, rows);
        // Ids Walk did not mark no longer exist in the store, so their nodes are discarded.
        foreach (var id in _nodes.Keys.Where(id => !seen.Contains(id)).ToList()) _nodes.Remove(id);
        Patch(rows);

        var shown = IsSearching ? _nodes.Values.ToHashSet() : Rows.ToHashSet();   // a search hit may sit in a closed folder
        var dropped = _selection.Where(n => !shown.Contains(n)).ToList();
        foreach (var node in dropped) node.SetSelected(false);
        var lost = _selection.RemoveAll(dropped.Contains) > 0;
        // The primary node falls back to the last node still selected, or null when none remain.
        if (Selected is { } sel && !shown.Contains(sel)) Selected = _selection.LastOrDefault();
        if (Selected is { } c && !seen.Contains(c.Id)) Selected = null;
        // Clearing a deleted anchor keeps a later shift range from starting at a stale node.
        if (_anchor is { } an && !seen.Contains(an.Id)) _anchor = null;
        if (lost) RaiseSelection();
        // queryChanged is false so a highlighted hit that still exists stays highlighted after an
        // edit.
        if (IsSearching) RefreshHits(queryChanged: false);
    }

    private void RefreshHits(bool queryChanged = true)
    {
        var keep = SelectedHit?.Id;
        var gone = SelectedHit;
        Hits.Clear();
        foreach (var hit in ConnectionTree.Search(Store.Items, _query)) Hits.Add(new(hit, _query));
        var pick = Hits.FirstOrDefault(h => keep is { } id && h.Id == id);
        // After a store change, a highlighted item that no longer matches but still exists stays
        // as SelectedHit, outside Hits, and the tree selection is left alone.
        if (pick is null && !queryChanged && gone is not null && Store.Item(gone.Id) is not null)
        {
            SelectedHit = gone;
            return;
        }
        pick ??= Hits.FirstOrDefault();
        // The tree selection moves only when the highlight lands on a different id, so a resync
        // keeping hit B highlighted does not collapse a multi-selection to B.
        SetHit(pick, pick is not null && pick.Id != keep);
    }

    private void SetHit(SearchHitViewModel? hit, bool select)
    {
        if (SelectedHit is { } cur) cur.IsSelected = false;
        SelectedHit = hit;
        if (hit is not null) hit.IsSelected = true;
        OnPropertyChanged(nameof(SelectedHit));
        if (select && hit is not null) Select(hit.Id);
    }

    /// <summary>Steps the highlighted hit, stopping at either end, without leaving the box.</summary>
    public void MoveHit(int delta)
    {
        if (Hits.Count == 0) return;
        var i = SelectedHit is { } c ? Hits.IndexOf(c) : -1;
        // With hits A, B, C and nothing highlighted, delta 1 gives index 0 (A); at C, delta 1
        // clamps to C again.
        SetHit(Hits[Math.Clamp(i + delta, 0, Hits.Count - 1)], select: true);
    }

    /// <summary>The hit row itself was clicked. Selects and highlights it like Enter does,
    /// but leaves the box open so the next click can walk the results.</summary>
    public void PickHit(Guid id)
    {
        if (Hits.FirstOrDefault(h => h.Id == id) is { } h) SetHit(h, select: true);
    }

    /// <summary>Leaves search, carrying the open node into the full tree.</summary>
    public void EndSearch()
    {
        var keep = SelectedHit?.Id;
        Query = "";
        // Clearing the query empties Hits; Reveal then expands the hit's ancestors and selects it.
        if (keep is { } id) Reveal(id);
    }

    private void Walk(List<ConnectionItem> items, int depth,
                      HashSet<Guid> seen, List<TreeNodeViewModel> rows)
    {
        foreach (var item in items)
        {
            if (_nodes.TryGetValue(item.Id, out var node) is false)
                _nodes[item.Id] = node = new(this, item.Id);
            seen.Add(item.Id);
            node.Update(item, item.IsFolder ? Store.FolderCounts.GetValueOrDefault(item.Id) : null, depth);
            node.IsOpen = _open.Contains(item.Id);
            rows.Add(node);
            // Children are always walked so collapsed items still get nodes and count as seen, but
            // they land in a throwaway list and never reach Rows.
            Walk(item.Children ?? [],
                 depth + 1, seen, item.IsFolder && item.IsExpanded ? rows : []);
        }
    }

    private void Patch(List<TreeNodeViewModel> wanted)
    {
        // Unwanted rows are removed back to front so indices stay valid, then each position is
        // moved or inserted; Rows [A,B,C] to [C,A] removes B, then moves C from 1 to 0.
        if (Rows.SequenceEqual(wanted)) return;
        var keep = wanted.ToHashSet();
        for (var i = Rows.Count - 1; i >= 0; i--)
            if (!keep.Contains(Rows[i])) Rows.RemoveAt(i);
        for (var i = 0; i < wanted.Count; i++)
            if (i >= Rows.Count || Rows[i] != wanted[i])
            {
                var at = Rows.IndexOf(wanted[i]);
                if (at >= 0) Rows.Move(at, i); else Rows.Insert(i, wanted[i]);
            }
    }

    public void Toggle(Guid folderId)
    {
        if (Node(folderId) is { IsFolder: true } node) node.IsExpanded = !node.IsExpanded;
    }

    public void Reveal(Guid id)
    {
        // Path ends with the item itself, so SkipLast(1) leaves only its ancestors to expand.
        foreach (var folder in ConnectionTree.Path(Store.Items, id).SkipLast(1).Where(f => !f.IsExpanded))
            Store.SetExpanded(folder.Id, true);
        Select(id);
        RevealRequested?.Invoke(id);
    }

    /// <summary>Selects without scrolling, leaving the tree exactly where it's looking.</summary>
    public void Select(Guid? id)
    {
        if (id is { } i && Node(i) is { } node) SetSelection([node], node);
        else SetSelection([], null);
    }

    public void Click(Guid id, bool ctrl, bool shift)
    {
        var node = Node(id);
        if (node is null) return;
        if (shift && _anchor is { } start)
        {
            // With the anchor at row 2 and a click on row 5, rows 2 to 5 are selected and the
            // anchor stays; if either row is not visible, the click falls through to ctrl or plain
            // handling.
            var from = Rows.IndexOf(start);
            var to = Rows.IndexOf(node);
            if (from >= 0 && to >= 0)
            {
                var range = Rows.Skip(Math.Min(from, to)).Take(Math.Abs(to - from) + 1);
                SetSelection(ctrl ? _selection.Concat(range).Distinct() : range, node, keepAnchor: true);
                return;
            }
        }
        if (ctrl)
        {
            // next is lazy over _selection; SetSelection materializes it before clearing
            // _selection, and removing the clicked node makes the last remaining one primary.
            var next = _selection.Contains(node)
                ? _selection.Where(n => n != node) : _selection.Append(node);
            SetSelection(next, _selection.Contains(node) ? next.LastOrDefault() : node);
            // The toggled node becomes the anchor even when it was just deselected.
            _anchor = node;
        }
        else SetSelection([node], node);
    }

    public void MoveSelection(int delta, bool extend)
    {
        if (Rows.Count == 0) return;
        var i = Selected is { } cur ? Rows.IndexOf(cur) : -1;
        // With no selection, down starts at the first row and up at the last; otherwise the index
        // clamps, so delta 1 on the last of four rows stays at index 3.
        var next = Math.Clamp(i < 0 ? (delta > 0 ? 0 : Rows.Count - 1) : i + delta, 0, Rows.Count - 1);
        var target = Rows[next];
        if (extend && _anchor is { } start && Rows.IndexOf(start) is { } from and >= 0)
            SetSelection(Rows.Skip(Math.Min(from, next)).Take(Math.Abs(next - from) + 1), target, keepAnchor: true);
        else SetSelection([target], target);
        RevealRequested?.Invoke(target.Id);
    }

    private void SetSelection(
        IEnumerable<TreeNodeViewModel> nodes, TreeNodeViewModel? primary, bool keepAnchor = false)
    {
        var next = nodes.ToList();
        // Compares membership and primary, not order, so reordering the same nodes raises nothing.
        var unchanged = next.Count == _selection.Count && next.All(_selection.Contains) && primary == Selected;
        foreach (var node in _selection.Where(n => !next.Contains(n))) node.SetSelected(false);
        foreach (var node in next) node.SetSelected(true);
        _selection.Clear();
        _selection.AddRange(next);
        // Range extensions keep the anchor; every other selection moves it to the primary node.
        if (!keepAnchor) _anchor = primary;
        if (unchanged) return;
        Selected = primary;
        RaiseSelection();
    }

    private void RaiseSelection()
    {
        OnPropertyChanged(nameof(Selected));
        OnPropertyChanged(nameof(SelectedIds));
        SelectionChanged?.Invoke();
    }
}
