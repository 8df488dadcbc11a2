using System;
using System.Collections.Generic;
using System.Linq;

namespace MRemoteWin.Core;

/// <summary>A connection the tree search found, with the names of the folders it sits in, top first.</summary>
public sealed record SearchHit(Guid Id, string Name, string Host, IReadOnlyList<string> FolderPath);

public static partial class ConnectionTree
{
    /// <summary>The connections whose name or host holds the query, ignoring case, in tree order; none for a blank query.</summary>
    public static IReadOnlyList<SearchHit> Search(IEnumerable<ConnectionItem> items, string query)
    {
        var text = query.Trim();
        var hits = new List<SearchHit>();
        // A blank query, spaces only included, returns no hits.
        if (text.Length > 0) Collect(items, [], text, hits);
        return hits;
    }

    /// <summary>Where the query first stands in the name, ignoring case; null when it does not.</summary>
    public static (int Start, int Length)? MatchRange(string name, string query)
    {
        // Trimmed as Search does, so the range has the length of what was searched for.
        var text = query.Trim();
        // Looks only at the name; a hit found through its host gives null here.
        var start = text.Length == 0 ? -1 : name.IndexOf(text, StringComparison.OrdinalIgnoreCase);
        return start < 0 ? null : (start, text.Length);
    }

    private static void Collect(IEnumerable<ConnectionItem> items, List<string> folders, string text, List<SearchHit> hits)
    {
        foreach (var item in items)
        {
            if (item.IsFolder)
            {
                // Each level gets a new list, so hits already added keep the folder path they were
                // found under.
                Collect(item.Children ?? [], [.. folders, item.Name], text, hits);
            }
            else if (item.Name.Contains(text, StringComparison.OrdinalIgnoreCase)
                     || item.Host.Contains(text, StringComparison.OrdinalIgnoreCase))
            {
                hits.Add(new SearchHit(item.Id, item.Name, item.Host, folders));
            }
        }
    }
}
