using System;
using System.Collections.Generic;
using System.Linq;

namespace MRemoteWin.Core;

/// <summary>A field as several connections hold it: their common value, or Mixed when they differ.</summary>
public readonly record struct BulkValue<T>(T? Value, bool Mixed);

/// <summary>What a multi-selection holds in the fields the bulk editor shows.</summary>
public sealed record BulkView(
    BulkValue<string> Username,
    BulkValue<string> Domain,
    BulkValue<string> Panel,
    BulkValue<int> Port,
    BulkValue<ConnectionProtocol> Proto);

/// <summary>One edit applied to every connection of a multi-selection; null fields stay as they are.</summary>
public sealed record BulkChange(
    string? Username = null,
    string? Domain = null,
    string? Panel = null,
    int? Port = null,
    ConnectionProtocol? Proto = null);

/// <summary>The bulk editor's view of a multi-selection.</summary>
public static class BulkEdit
{
    /// <summary>The selected connections in tree order; selected folders take no part.</summary>
    public static IReadOnlyList<ConnectionItem> Connections(IEnumerable<ConnectionItem> items, IEnumerable<Guid> ids)
    {
        // Duplicate ids count once, and ids not found in the tree are ignored.
        var wanted = ids.ToHashSet();
        // The order is the tree's, not the order of the ids given.
        return ConnectionTree.AllConnections(items).Where(c => wanted.Contains(c.Id)).ToList();
    }

    /// <summary>Each field's common value over the selected connections, or Mixed.</summary>
    public static BulkView View(IEnumerable<ConnectionItem> items, IEnumerable<Guid> ids)
    {
        var list = Connections(items, ids);
        return new BulkView(Field(list, c => c.Username), Field(list, c => c.Domain), Field(list, c => c.Panel),
            Field(list, c => c.Port), Field(list, c => c.Proto));
    }

    private static BulkValue<T> Field<T>(IReadOnlyList<ConnectionItem> list, Func<ConnectionItem, T> read)
    {
        // With nothing selected a field reads as a common value of the type's default (null, 0 or
        // the first enum value), not as Mixed.
        if (list.Count == 0) return default;
        var first = read(list[0]);
        // Default equality: strings compare ordinally, so "Admin" and "admin" make the field
        // Mixed.
        return list.Skip(1).All(c => EqualityComparer<T>.Default.Equals(read(c), first))
            ? new BulkValue<T>(first, false)
            : new BulkValue<T>(default, true);
    }
}
