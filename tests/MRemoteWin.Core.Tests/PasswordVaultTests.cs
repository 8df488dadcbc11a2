using MRemoteWin.Core;

namespace MRemoteWin.Core.Tests;

public sealed class PasswordVaultTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("mrm-vault-").FullName;
    private string VaultPath => Path.Combine(_dir, "vault.bin");

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void CreateSaveAndReopenWithPasswordOrRememberedKey()
    {
        var id = Guid.NewGuid();
        var vault = new PasswordVault(VaultPath);
        Assert.False(vault.Exists);
        // Create returns a key that later opens the vault without the password.
        var key = vault.Create("master ü");
        vault.Passwords[id] = "s3cret";
        vault.Save();
        // The saved file must not hold the password as plain text.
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
        // The password check is case-sensitive, and a refused open leaves the vault closed.
        Assert.Equal(VaultError.WrongMaterial, StoreVaultTests.Refused(() => reopened.Open("Master ü")));
        Assert.Equal(VaultError.WrongMaterial, StoreVaultTests.Refused(() => reopened.Open(new byte[32])));
        Assert.False(reopened.IsOpen);
    }
}
