using System;
using System.Collections.Generic;
using System.Linq;
using MRemoteWin.Core;

// In the app's root namespace: the tree view that applies these rules names no Core namespace.
namespace MRemoteWin;

/// <summary>Where a dragged run lands relative to the row under the pointer.</summary>
public enum DropKind
{
    Before,
    After,
    Into,
}

/// <summary>The tree's drop rules: which row may take a drop, and where in which folder it lands.</summary>
public static class DropTarget
{
    /// <summary>False when the target is one of the dragged items or lies below a dragged folder:
    /// a folder cannot move into itself or its own subtree.</summary>
    public static bool Allowed(IEnumerable<ConnectionItem> items, IEnumerable<Guid> dragged, Guid target)
    {
        // A set, so each row on the path is checked without rescanning the dragged ids.
        var ids = dragged.ToHashSet();
        // The path runs from the root down to the target, so a dragged id anywhere on it means the
        // target is that item or lies inside it.
        return !ConnectionTree.Path(items, target).Any(i => ids.Contains(i.Id));
    }

    /// <summary>
    /// The drop on a row, by where in the row (0 top to 1 bottom) the pointer is. A connection's upper half
    /// drops before it, its lower half after. A folder's top quarter drops before it, its bottom quarter after,
    /// the middle into it (last); below an open folder that shows children, the drop lands as its first child.
    /// Parent null is the root; Index counts in the parent's current children.
    /// </summary>
    public static (Guid? Parent, int Index, DropKind Kind) Compute(
        IEnumerable<ConnectionItem> items, Guid target, double fraction, bool expandedWithChildren)
    {
        var roots = items as IReadOnlyList<ConnectionItem> ?? items.ToList();
        var path = ConnectionTree.Path(roots, target);
        // A target not in the tree lands after everything at the root; int.MaxValue stands for the
        // end of the list.
        if (path.Count == 0) return (null, int.MaxValue, DropKind.After);
        var node = path[^1];
        var parent = path.Count > 1 ? path[^2] : null;
        IReadOnlyList<ConnectionItem> siblings = parent?.Children ?? roots;
        var index = siblings.ToList().IndexOf(node);

        // A folder's middle band includes both 0.25 and 0.75. At 0.5 the drop goes into the folder
        // with Index equal to its child count, so it is appended.
        if (node.IsFolder && fraction >= 0.25 && fraction <= 0.75)
            return (node.Id, node.Children!.Count, DropKind.Into);
        // A connection's row splits at 0.5 and a folder's at 0.25, so the upper part of either
        // drops before it.
        if (fraction < (node.IsFolder ? 0.25 : 0.5))
            return (parent?.Id, index, DropKind.Before);
        // Below an open folder the next row is its first child, so an "after" drop lands inside it
        // at index 0.
        return node.IsFolder && expandedWithChildren
            ? (node.Id, 0, DropKind.After)
            : (parent?.Id, index + 1, DropKind.After);
    }
}
