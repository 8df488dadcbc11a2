using MRemoteWin.Core;

namespace MRemoteWin.Core.Tests;

public sealed class PasswordVaultTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("mrm-vault-").FullName;
    private string VaultPath => Path.Combine(_dir, "vault.bin");

    public void Dispose() => Directory.Delete(_dir, true);

    private static VaultError OpenError(Action open) => Assert.Throws<PasswordVaultException>(open).Error;

    [Fact]
    public void CreateSaveAndReopenWithPasswordOrRememberedKey()
    {
        var id = Guid.NewGuid();
        var vault = new PasswordVault(VaultPath);
        Assert.False(vault.Exists);
        var key = vault.Create("master ü");
        vault.Passwords[id] = "s3cret";
        vault.Save();
        Assert.DoesNotContain("s3cret", File.ReadAllText(VaultPath));

        var reopened = new PasswordVault(VaultPath);
        Assert.True(reopened.Exists);
        Assert.Equal(key, reopened.Open("master ü"));
        Assert.Equal("s3cret", reopened.Passwords[id]);

        var byKey = new PasswordVault(VaultPath);
        byKey.Open(key);
        Assert.Equal("s3cret", byKey.Passwords[id]);

        reopened.Close();
        Assert.False(reopened.IsOpen);
        Assert.Empty(reopened.Passwords);
        Assert.Equal(VaultError.WrongMaterial, OpenError(() => reopened.Open("Master ü")));
        Assert.Equal(VaultError.WrongMaterial, OpenError(() => reopened.Open(new byte[32])));
        Assert.False(reopened.IsOpen);
    }

    [Fact]
    public void ChangeOfMasterPasswordKeepsPasswordsAndRefusesTheOldOne()
    {
        var id = Guid.NewGuid();
        var vault = new PasswordVault(VaultPath);
        var oldKey = vault.Create("old");
        vault.Passwords[id] = "kept";
        vault.Save();
        var newKey = vault.ChangeMasterPassword("new");
        Assert.NotEqual(oldKey, newKey);

        var reopened = new PasswordVault(VaultPath);
        Assert.Equal(VaultError.WrongMaterial, OpenError(() => reopened.Open("old")));
        Assert.Equal(VaultError.WrongMaterial, OpenError(() => reopened.Open(oldKey)));
        Assert.Equal(newKey, reopened.Open("new"));
        Assert.Equal("kept", reopened.Passwords[id]);
    }

    [Fact]
    public void UnreadableFileIsCorrupt()
    {
        File.WriteAllText(VaultPath, "{ \"not\": \"a vault\" }");
        Assert.Equal(VaultError.Corrupt, OpenError(() => new PasswordVault(VaultPath).Open("any")));
        File.WriteAllBytes(VaultPath, "MRWV"u8.ToArray());
        Assert.Equal(VaultError.Corrupt, OpenError(() => new PasswordVault(VaultPath).Open("any")));
    }
}
