using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MRemoteWin.Core;

// Taking in what ConfConsImporter read from an mRemoteNG file.
public sealed partial class ConnectionStore
{
    /// <summary>Adds the imported tree as one folder named after the file (one undo step) and puts its
    /// passwords into the vault when it is open. Node ids are kept unless the tree already has them.
    /// Returns the folder's id.</summary>
    public Guid ImportConfCons(ConfConsImportResult result, string fileName)
    {
        var folder = ConnectionItem.Folder(Path.GetFileNameWithoutExtension(fileName));
        folder.IsExpanded = true;
        // The items are cloned so renewing ids leaves result untouched, and its passwords stay
        // keyed by the ids as imported.
        folder.Children!.AddRange(result.Items.Select(i => i.Clone()));
        var passwords = new Dictionary<Guid, string>();
        // Passwords are moved from each imported id to the id the item ends up with.
        foreach (var (imported, id) in RenewTakenIds(ConnectionTree.Descendants(folder)))
            if (result.Passwords.TryGetValue(imported, out var password)) passwords[id] = password;

        Record(folder.Id);
        _items.Add(folder);
        // With the vault locked, the imported passwords are dropped.
        if (Vault.IsOpen && passwords.Count > 0)
        {
            foreach (var (id, password) in passwords) Vault.Passwords[id] = password;
            SaveVault();
        }
        Edited();
        return folder.Id;
    }

    /// <summary>Gives the imported items whose ids the tree already has new ones; the others keep theirs, and
    /// with them their passwords. Returns each item's id as imported and as it is now.</summary>
    private List<(Guid Imported, Guid Id)> RenewTakenIds(IEnumerable<ConnectionItem> items)
    {
        var taken = AllItems().Select(i => i.Id).ToHashSet();
        var ids = new List<(Guid, Guid)>();
        foreach (var item in items)
        {
            var imported = item.Id;
            // Add also fails on a repeat within the import itself, so the second of two equal ids
            // gets a new one.
            if (!taken.Add(item.Id)) item.Id = Guid.NewGuid();
            ids.Add((imported, item.Id));
        }
        return ids;
    }

    /// <summary>Stores the imported passwords for the connections in the tree that match an imported
    /// one: by id, else by name and host. Returns how many connections got one.</summary>
    public int RefreshPasswords(ConfConsImportResult result)
    {
        if (!Vault.IsOpen) return 0;
        var imported = ConnectionTree.AllConnections(result.Items).Where(c => result.Passwords.ContainsKey(c.Id)).ToList();
        var count = 0;
        foreach (var connection in ConnectionTree.AllConnections(_items))
        {
            // An id match wins over a name match. Names are compared case-sensitively and hosts
            // case-insensitively. Of several matches, the first imported one is used.
            var match = imported.FirstOrDefault(i => i.Id == connection.Id)
                ?? imported.FirstOrDefault(i => i.Name == connection.Name
                    && string.Equals(i.Host, connection.Host, StringComparison.OrdinalIgnoreCase));
            if (match is null) continue;
            Vault.Passwords[connection.Id] = result.Passwords[match.Id];
            count++;
        }
        if (count > 0) SaveVault();
        return count;
    }
}
