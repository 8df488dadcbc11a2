using System;
using System.Collections.Generic;
using System.Linq;

namespace MRemoteWin.Core;

/// <summary>Walks of the connection tree.</summary>
public static partial class ConnectionTree
{
    /// <summary>Every item below <paramref name="root"/>, depth first, the root itself left out.</summary>
    public static IEnumerable<ConnectionItem> Descendants(ConnectionItem root)
    {
        // A connection's null Children yields nothing.
        foreach (var child in root.Children ?? [])
        {
            yield return child;
            foreach (var below in Descendants(child)) yield return below;
        }
    }

    /// <summary>The connections (not folders) in and below the given items, in tree order.</summary>
    public static IReadOnlyList<ConnectionItem> AllConnections(IEnumerable<ConnectionItem> items) =>
        items.SelectMany(i => Descendants(i).Prepend(i)).Where(i => !i.IsFolder).ToList();

    /// <summary>The folders from the top down to the item, the item last; empty when it is not in the tree.</summary>
    public static IReadOnlyList<ConnectionItem> Path(IEnumerable<ConnectionItem> items, Guid id)
    {
        foreach (var item in items)
        {
            if (item.Id == id) return [item];
            // Depth first, so if an id appears twice the first in tree order is found; an empty
            // result means not found here.
            if (item.Children is { } children && Path(children, id) is { Count: > 0 } below)
                return below.Prepend(item).ToList();
        }
        return [];
    }
}
