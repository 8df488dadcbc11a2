/*
 * Tests the connection store on real files in a temporary folder. One in-memory key store is
 * shared by every store a test opens, so a second Store() acts as a later run that can see
 * remembered keys. The tests cover the vault life cycle: create, lock, unlock, change, reset, and
 * a corrupt file. They also cover per-item passwords and credentials inherited through folders,
 * bulk edits and duplicates, and restoring both the connection file and the vault from backups.
 */
using MRemoteWin.Core;

namespace MRemoteWin.Core.Tests;

/// <summary>The vault, passwords and credentials through the store, on real files in a temp folder.</summary>
public sealed class StoreVaultTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder and key store.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("mrm-store-vault-").FullName;
    /// <summary>
    /// Shared across stores, so a key remembered by one store can be used by the next one opened.
    /// </summary>
    private readonly MemoryVaultKeyStore _keys = new();
    /// <summary>
    /// Every store opened is kept here so Dispose can release them all.
    /// </summary>
    private readonly List<ConnectionStore> _stores = [];

    public void Dispose()
    {
        // Stores are disposed before their folder is deleted.
        foreach (var store in _stores) store.Dispose();
        Directory.Delete(_dir, true);
    }

    private ConnectionStore Store()
    {
        var store = ConnectionStoreTests.NewStore(_dir, _ => { }, keys: _keys);   // saves only when flushed
        _stores.Add(store);
        return store;
    }

    /// <summary>
    /// Returns the error kind carried by the vault's exception, so tests can compare refusals by
    /// kind.
    /// </summary>
    internal static VaultError Refused(Action unlock) => Assert.Throws<PasswordVaultException>(unlock).Error;

    [Fact]
    public void VaultLifeCycle()
    {
        var store = Store();
        Assert.False(store.Vault.Exists);
        store.CreateVault("first", remember: true);
        // Creating with remember: true unlocks the vault and keeps a key for later unlocking.
        Assert.True(store.VaultUnlocked && store.HasRememberedKey);
        var id = store.Create(new ConnectionItem("a", ConnectionProtocol.RDP), null);
        store.SetPassword("pw", id);
        var locked = 0;
        store.VaultLocked += () => locked++;
        // Locking raises VaultLocked once, and stored passwords are not reported while locked.
        store.LockVault();
        Assert.Equal(1, locked);
        Assert.False(store.HasPassword(id));
        // A wrong master password leaves the vault locked, but the remembered key still opens it.
        Assert.Equal(VaultError.WrongMaterial, Refused(() => store.UnlockVault("wrong", false)));
        Assert.True(store.UnlockWithRememberedKey());
        Assert.Equal("pw", store.Password(id));

        // Changing without remember drops the remembered key, so the later store cannot use it and
        // the old password is refused.
        store.ChangeMasterPassword("second", remember: false);
        Assert.False(store.HasRememberedKey);
        var other = Store();                                        // a later run
        Assert.False(other.UnlockWithRememberedKey());
        Assert.Equal(VaultError.WrongMaterial, Refused(() => other.UnlockVault("first", false)));
        other.UnlockVault("second", remember: true);
        Assert.Equal("pw", other.Password(id));

        // Reset removes the vault file and the remembered key and leaves the store locked, but a
        // backup copy remains.
        other.ResetVault();
        Assert.False(other.Vault.Exists || other.VaultUnlocked || other.HasRememberedKey);
        Assert.NotEmpty(other.Backups.List(other.Vault.Path));      // nothing goes without a copy

        // Content that cannot be read as a vault is reported as Corrupt and not as a wrong
        // password.
        File.WriteAllText(other.Vault.Path, "not a vault");
        Assert.Equal(VaultError.Corrupt, Refused(() => other.UnlockVault("second", false)));
        // The bad file is renamed to vault.bin.corrupt-* with its content kept, which frees the
        // path for a new, empty vault.
        other.MoveAsideCorruptVault();
        Assert.False(other.Vault.Exists);
        var aside = Assert.Single(Directory.GetFiles(other.Paths.DataDirectory, "vault.bin.corrupt-*"));
        Assert.Equal("not a vault", File.ReadAllText(aside));
        other.CreateVault("third", false);
        Assert.True(other.VaultUnlocked);
        Assert.Empty(other.Vault.Passwords);
    }

    [Fact]
    public void PasswordsAndInheritedCredentials()
    {
        var store = Store();
        store.CreateVault("master", false);
        var top = store.Create(ConnectionItem.Folder("top"), null);
        var mid = store.Create(ConnectionItem.Folder("mid"), top);
        // a inherits all three fields from mid. mid gives its own username and inherits domain and
        // password from top; b keeps its own username and inherits only the domain.
        var a = store.Create(new ConnectionItem("a", ConnectionProtocol.SSH) { InheritUsername = true, InheritDomain = true, InheritPassword = true }, mid);
        var b = store.Create(new ConnectionItem("b", ConnectionProtocol.RDP) { Username = "own", InheritDomain = true }, mid);
        var edit = store.Item(top)!.Clone();
        (edit.Username, edit.Domain) = ("root", "CORP");
        store.UpdateProperties(edit, false);
        edit = store.Item(mid)!.Clone();
        (edit.Username, edit.InheritUsername, edit.InheritDomain, edit.InheritPassword) = ("mid", false, true, true);
        store.UpdateProperties(edit, false);
        store.SetPassword("top-pw", top);
        store.SetPassword("b-pw", b);

        // a gets username "mid" from one level up, and domain "CORP" and password "top-pw" from
        // two levels up.
        Assert.Equal(new ResolvedCredentials("mid", "CORP", "top-pw"), store.Credentials(a));   // through two levels
        Assert.Equal(new ResolvedCredentials("own", "CORP", "b-pw"), store.Credentials(b));     // its own wins

        // The bulk change sets the port and the password "bulk" on the chosen connections.
        store.BulkUpdate([a, b, mid], new BulkChange(Port: 2200), "bulk");
        Assert.Equal([2200, 2200], new[] { store.Item(a)!.Port, store.Item(b)!.Port });
        Assert.Equal("bulk", store.Password(a));
        // mid was in the selection but, as a folder, got no password.
        Assert.False(store.HasPassword(mid));                       // folders take no part
        // A duplicate carries its source's password; setting null afterwards removes it.
        var copy = store.Duplicate(b)!.Value;
        Assert.Equal("bulk", store.Password(copy));
        store.SetPassword(null, copy);
        Assert.False(store.HasPassword(copy));
        store.FlushPendingSave();

        // Once saved, the plain password appears in neither the connection file nor the vault
        // file.
        Assert.DoesNotContain("bulk", File.ReadAllText(store.FilePath) + File.ReadAllText(store.Vault.Path));
        var reopened = Store();
        // A store opened with its vault locked gives an empty password instead of throwing.
        Assert.Equal("", reopened.Credentials(a).Password);         // locked: no password
        reopened.UnlockVault("master", false);
        Assert.Equal(new ResolvedCredentials("own", "CORP", "bulk"), reopened.Credentials(b));
        // The removed password stays removed after reopening.
        Assert.False(reopened.HasPassword(copy));
    }

    [Fact]
    public void RecoveryRestoresTheConnectionFileAndTheVault()
    {
        // As the recovery window does: make a copy, put it back, open the file again / lock the vault.
        var store = Store();
        // Keep copies a file and returns an entry whose Original is the path it came from.
        store.CreateVault("master", false);
        var id = store.Create(new ConnectionItem("one", ConnectionProtocol.RDP), null);
        store.SetPassword("old", id);
        store.FlushPendingSave();
        var file = store.Backups.Keep(store.FilePath)!;
        var vault = store.Backups.Keep(store.Vault.Path)!;
        store.Rename(id, "renamed");
        store.SetPassword("new", id);
        store.FlushPendingSave();

        // Restore writes the copy back; the store sees it only after the file is opened again.
        store.Backups.Restore(file);
        Assert.True(store.Open(file.Original));
        Assert.Equal("one", store.Item(id)!.Name);
        // The restored vault is read on the next unlock, so the test locks and unlocks before
        // checking the password.
        store.Backups.Restore(vault);
        store.LockVault();
        store.UnlockVault("master", false);
        Assert.Equal("old", store.Password(id));
        // Restoring keeps a copy of the newer file it overwrote.
        Assert.Contains(store.Backups.List(store.FilePath), b => File.ReadAllText(b.Path).Contains("renamed"));   // what was replaced is kept

        // A file with the same name in another folder gets its own backup list, and the two lists
        // do not mix.
        var twin = Path.Combine(Directory.CreateDirectory(Path.Combine(_dir, "elsewhere")).FullName, Path.GetFileName(store.FilePath));
        File.WriteAllText(twin, "{\"Version\": 1, \"Items\": []}");      // a same-named file in another folder
        var twinCopy = store.Backups.Keep(twin)!;
        Assert.Equal([twinCopy.Path], store.Backups.List(twin).Select(b => b.Path));
        Assert.DoesNotContain(store.Backups.List(store.FilePath), b => b.Path == twinCopy.Path);
    }
}
