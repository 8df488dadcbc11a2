using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using MRemoteWin;

namespace MRemoteWin.Core;

// The vault's life cycle, stored passwords and inherited credentials.
public sealed partial class ConnectionStore
{
    private readonly IVaultKeyStore _keys;

    /// <summary>The vault file holding the passwords by connection id.</summary>
    public PasswordVault Vault { get; }
    public bool VaultUnlocked => Vault.IsOpen;
    /// <summary>Whether the remember switch keeps a key for the vault.</summary>
    public bool HasRememberedKey => _keys.Load() is not null;

    /// <summary>The vault was locked: whatever holds a password should let it go.</summary>
    public event Action? VaultLocked;

    /// <summary>Starts a new vault under the master password (a file already there is kept as a backup).</summary>
    public void CreateVault(string password, bool remember)
    {
        // Any vault file already there is copied before Create replaces it.
        Backups.Keep(Vault.Path);
        Remember(Vault.Create(password), remember);
    }

    /// <summary>Opens the vault; throws <see cref="PasswordVaultException"/> when the password does not fit.</summary>
    public void UnlockVault(string password, bool remember) => Remember(Vault.Open(password), remember);

    /// <summary>Opens the vault with the remembered key; false when there is none or it no longer fits.</summary>
    public bool UnlockWithRememberedKey()
    {
        if (_keys.Load() is not { } key) return false;
        try
        {
            Vault.Open(key);
        }
        catch (Exception ex) when (ex is PasswordVaultException or IOException or UnauthorizedAccessException)
        {
            // A key that fails is left stored; only false tells the caller.
            return false;
        }
        RaiseChanged();
        return true;
    }

    /// <summary>Re-seals the open vault under a new master password, keeping its passwords.</summary>
    public void ChangeMasterPassword(string password, bool remember)
    {
        Backups.Keep(Vault.Path);
        Remember(Vault.ChangeMasterPassword(password), remember);
    }

    public void LockVault()
    {
        if (!Vault.IsOpen) return;
        Vault.Close();
        VaultLocked?.Invoke();
        RaiseChanged();
    }

    /// <summary>Gives the vault up to start over: the file goes (a backup is kept) and so does the remembered key.</summary>
    public void ResetVault()
    {
        Vault.Close();
        Backups.Keep(Vault.Path);
        File.Delete(Vault.Path);
        _keys.Save(null);
        RaiseChanged();
    }

    /// <summary>Renames a vault file that will not open out of the way, never overwriting anything.</summary>
    public void MoveAsideCorruptVault()
    {
        Vault.Close();
        if (Vault.Exists)
        {
            // The name ends in .corrupt- and the time stamp. If that is taken, .corrupt-1,
            // .corrupt-2 and so on are tried until one is free.
            var aside = $"{Vault.Path}.corrupt-{DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)}";
            for (var n = 1; File.Exists(aside); n++) aside = $"{Vault.Path}.corrupt-{n}";
            File.Move(Vault.Path, aside);
        }
        // The remembered key belonged to the file moved aside, so it goes too.
        _keys.Save(null);
        RaiseChanged();
    }

    public bool HasPassword(Guid id) => Vault.Passwords.ContainsKey(id);

    /// <summary>The item's own stored password; empty when none is stored or the vault is locked.</summary>
    public string Password(Guid id) => Vault.Passwords.GetValueOrDefault(id) ?? "";

    /// <summary>Stores the item's password; null or empty clears it. Needs the vault unlocked.</summary>
    public void SetPassword(string? password, Guid id) => SetPasswords([id], password);

    /// <summary>Applies a bulk edit to the selected connections (one undo step), and a password to
    /// each of them when one is given.</summary>
    public void BulkUpdate(IEnumerable<Guid> ids, BulkChange change, string? password)
    {
        var connections = BulkEdit.Connections(_items, ids);
        if (connections.Count == 0) return;
        // A default BulkChange sets no field, so no undo step is recorded and only the password,
        // if any, is applied.
        if (change != new BulkChange())
        {
            Record(connections[0].Id);
            foreach (var item in connections)
            {
                if (change.Username is { } username) item.Username = username;
                if (change.Domain is { } domain) item.Domain = domain;
                if (change.Panel is { } panel) item.Panel = panel;
                if (change.Port is { } port) item.Port = port;
                if (change.Proto is { } proto && proto != item.Proto)
                {
                    // The port follows the protocol only while it is the old protocol's default; a
                    // port set by hand is kept.
                    if (item.Port == ConnectionProtocols.DefaultPort(item.Proto)) item.Port = ConnectionProtocols.DefaultPort(proto);
                    item.Proto = proto;
                    if (proto != ConnectionProtocol.ExtApp) item.ExtApp = null;
                }
            }
            Edited();
        }
        // An empty string clears the password of every selected connection.
        if (password is not null) SetPasswords(connections.Select(c => c.Id), password);
    }

    /// <summary>The username, domain and password a connection signs in with: each one it inherits
    /// comes from the nearest folder above that does not inherit it itself.</summary>
    public ResolvedCredentials Credentials(Guid id)
    {
        var path = ConnectionTree.Path(_items, id);
        return new ResolvedCredentials(
            Resolve(path, i => i.InheritUsername)?.Username ?? "",
            Resolve(path, i => i.InheritDomain)?.Domain ?? "",
            Resolve(path, i => i.InheritPassword) is { } owner ? Password(owner.Id) : "");

        static ConnectionItem? Resolve(IReadOnlyList<ConnectionItem> path, Func<ConnectionItem, bool> inherits)
        {
            // The path runs from the top level down to the item. The walk stops at index 0, so the
            // top-level item answers even if it inherits. For example, with path [A, B, C] where C
            // and B inherit the username, A's is used. Only an empty path gives null, which
            // becomes "".
            var at = path.Count - 1;
            while (at > 0 && inherits(path[at])) at--;
            return at >= 0 ? path[at] : null;
        }
    }

    private void SetPasswords(IEnumerable<Guid> ids, string? password)
    {
        if (!Vault.IsOpen) return;
        foreach (var id in ids)
            if (string.IsNullOrEmpty(password)) Vault.Passwords.Remove(id);
            else Vault.Passwords[id] = password;
        SaveVault();
    }

    /// <summary>Gives copied items the passwords of the items they were copied from.</summary>
    private void CopyPasswords(Dictionary<Guid, Guid> ids)
    {
        if (!Vault.IsOpen) return;
        // This is listed before writing, so Count decides whether the vault is saved.
        var copied = ids.Where(p => Vault.Passwords.ContainsKey(p.Key)).ToList();
        foreach (var (from, to) in copied) Vault.Passwords[to] = Vault.Passwords[from];
        if (copied.Count > 0) SaveVault();
    }

    private void SaveVault()
    {
        try
        {
            // If the backup throws, the vault is not saved; the error is reported and Changed is
            // still raised.
            Backups.Keep(Vault.Path);
            Vault.Save();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Error(string.Format(Strings.VaultFailed, ex.Message));
        }
        RaiseChanged();
    }

    private void Remember(byte[] key, bool remember)
    {
        // Without remember, any key stored before is erased.
        _keys.Save(remember ? key : null);
        RaiseChanged();
    }
}
