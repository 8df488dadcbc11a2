using MRemoteWin.Core;

namespace MRemoteWin.Core.Tests;

public sealed class ConnectionTrustTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("mrm-trust-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private static ConnectionItem Ssh(string args, string identity = "") =>
        new("s", ConnectionProtocol.SSH) { Ssh = new SshOptions { ExtraArguments = args, IdentityFile = identity } };

    private static IReadOnlyList<string>? SshOptionsOf(ConnectionItem item) =>
        ConnectionTrust.Risks(item).SingleOrDefault(r => r.Kind == RiskKind.ExecutableCommand)?.Options;

    [Fact]
    public void PromptTextDropsControlsAndCuts()
    {
        Assert.Equal("a b c", ConnectionTrust.PromptText("a\r\nb\tc"));
        Assert.Equal("evil.exe", ConnectionTrust.PromptText("evil\u202E.exe\u0007\u001b"));
        Assert.Equal("abcd…", ConnectionTrust.PromptText("abcdefgh", 5));
        Assert.Equal("ab…", ConnectionTrust.PromptText("ab😀cd", 4)); // a cut never splits a surrogate pair
        Assert.Equal("", ConnectionTrust.PromptText(null));
        Assert.Equal(new string('x', 200), ConnectionTrust.PromptText(new string('x', 200)));
    }

    [Fact]
    public void SshRisksListTheOptionsThatRunOrReadLocally()
    {
        Assert.Equal(["ProxyCommand"], SshOptionsOf(Ssh("-o ProxyCommand=\"nc %h %p\"")));
        Assert.Equal(["LocalCommand", "PermitLocalCommand"],
            SshOptionsOf(Ssh("-olocalcommand=calc -o 'PermitLocalCommand yes'")));
        Assert.Equal(["KnownHostsCommand", "PKCS11Provider"],
            SshOptionsOf(Ssh("-o KnownHostsCommand=x -oPKCS11Provider=lib.dll")));
        Assert.Equal(["-F", "-I", "-E"], SshOptionsOf(Ssh("-vF cfg -I lib.dll -Elog.txt")));
        Assert.Equal(["SecurityKeyProvider"], SshOptionsOf(Ssh("-4 -o \"SecurityKeyProvider = sk.dll\"")));
        // Key files are what the settings are for, a risk only on a network path.
        Assert.Null(SshOptionsOf(Ssh("-i ~/.ssh/id -o IdentityFile=key -p 2222 -L 8080:localhost:80", "~/.ssh/id_ed25519")));
        Assert.Equal(["IdentityFile", "-i"], SshOptionsOf(Ssh(@"-i \\srv\share\k", @"\\srv\share\id")));
        // An option's value is not an option; "--" ends the options.
        Assert.Null(SshOptionsOf(Ssh("-l -F -- -F cfg")));
        // The same words on another protocol mean nothing.
        Assert.Empty(ConnectionTrust.Risks(new ConnectionItem("v", ConnectionProtocol.VNC) { Ssh = new SshOptions { ExtraArguments = "-F x" } }));
    }

    [Fact]
    public void RdpRisksAreDrivesSmartCardsAndCertificate()
    {
        var rdp = new ConnectionItem("r", ConnectionProtocol.RDP);
        Assert.Empty(ConnectionTrust.Risks(rdp));
        rdp.Rdp.RedirectDrives = rdp.Rdp.RedirectSmartCards = rdp.Rdp.IgnoreCertificate = true;
        Assert.Equal([RiskKind.FolderShare, RiskKind.SmartCard, RiskKind.Certificate],
            ConnectionTrust.Risks(rdp).Select(r => r.Kind));
    }

    [Fact]
    public void ApprovalSurvivesReloadAndLapsesWhenTheRiskyValueChanges()
    {
        var path = Path.Combine(_dir, "trust.json");
        ConnectionTrust Open() => new(() => TrustFile.Load(path), approved => TrustFile.Save(path, approved));
        var item = Ssh("-o ProxyCommand=a");
        var plain = new ConnectionItem("p", ConnectionProtocol.RDP);
        var trust = Open();
        Assert.True(trust.IsTrusted(plain));
        Assert.False(trust.IsTrusted(item));
        trust.Trust(item);
        Assert.True(trust.IsTrusted(item));

        var reloaded = Open();
        Assert.True(reloaded.IsTrusted(item));
        item.Ssh.ExtraArguments = "-o ProxyCommand=b";
        Assert.False(reloaded.IsTrusted(item));
        reloaded.Trust(item);
        item.Ssh.IdentityFile = @"\\other\k";
        Assert.False(Open().IsTrusted(item));
        Open().Trust(item);
        Assert.True(Open().IsTrusted(item));

        File.WriteAllText(path, "not json");
        Assert.False(Open().IsTrusted(item)); // an unreadable file only asks again
    }
}
