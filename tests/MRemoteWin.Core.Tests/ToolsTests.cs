/*
 * Tests the small tools around connections. A TCP probe is run against a loopback listener and a
 * closed port, and the external tool library is saved to JSON, reloaded, deleted from and checked
 * against unreadable files. Other tests expand placeholders into separate arguments, resolve
 * External App connections to tools by name, save and reload the SSH profile library, and turn the
 * component check's probe result into a state. Each test instance works in its own temp folder,
 * deleted in Dispose.
 */
using System.Net;
using System.Net.Sockets;
using MRemoteWin.Core;

namespace MRemoteWin.Core.Tests;

public sealed class ToolsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("mrm-tools-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private string PathOf(string name) => Path.Combine(_dir, name);

    [Fact]
    public async Task ProbeConnectsToAListeningPortAndReportsAClosedOne()
    {
        // Port 0 lets the system choose a free port, read back from the endpoint.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var open = ((IPEndPoint)listener.LocalEndpoint).Port;
        var ok = await TcpProbe.RunAsync("127.0.0.1", open);
        Assert.True(ok.Succeeded);
        // Summary form: "host:port — connected message — time", with the time ending in " ms".
        Assert.StartsWith($"127.0.0.1:{open} — {MRemoteWin.Strings.TcpProbeConnected} — ", TcpProbe.Summary(ok));
        Assert.EndsWith(" ms", TcpProbe.Summary(ok));

        listener.Stop();    // nothing listens there now, so the connection is refused
        var closed = await TcpProbe.RunAsync("127.0.0.1", open);
        Assert.False(closed.Succeeded);
        Assert.False(closed.TimedOut);
        // The address is set even when the connection failed.
        Assert.Equal(IPAddress.Loopback, closed.Address);
        // On failure the summary gives the error where the connected message would be.
        Assert.Contains($"127.0.0.1:{open} — {closed.Error} — ", TcpProbe.Summary(closed));
        Assert.False(string.IsNullOrEmpty(closed.Error));
    }

    [Fact]
    public async Task CancelledProbeStopsInsteadOfReporting()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using var cancel = new CancellationTokenSource();
        // The token is already cancelled, so the probe throws and returns no result.
        cancel.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            TcpProbe.RunAsync("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, cancellationToken: cancel.Token));
    }

    [Fact]
    public void ToolLibrarySavesReloadsDeletesAndKeepsTheOldFile()
    {
        var file = PathOf("tools.json");
        var backups = new Backups(PathOf("backups"));
        var putty = new ExternalTool(Guid.NewGuid(), "PuTTY", @"C:\Tools\putty.exe", ["-ssh", "{user}@{host}"]);
        var ping = new ExternalTool(Guid.NewGuid(), "Ping", "ping", ["{host}"]);
        // Each save goes through a new library, so each one starts from what is in the file.
        new ExternalToolLibrary(file, backups).Save(putty);
        new ExternalToolLibrary(file, backups).Save(ping);
        // A save with an existing Id replaces that tool in place and keeps its position in the
        // list.
        new ExternalToolLibrary(file, backups).Save(putty with { Arguments = ["-P", "{port}"] });

        var tools = new ExternalToolLibrary(file).Tools;
        Assert.Equal(["PuTTY", "Ping"], tools.Select(t => t.Name));
        Assert.Equal(["-P", "{port}"], tools[0].Arguments);
        // Three saves through the backups folder leave two copies.
        Assert.Equal(2, backups.List(file).Count);

        // A second tool may not take a name an External App connection could mean.
        Assert.Throws<InvalidOperationException>(() =>
            new ExternalToolLibrary(file).Save(ping with { Id = Guid.NewGuid(), Name = "putty" }));
        // An unknown placeholder is rejected when saving, not only when launching.
        Assert.Throws<FormatException>(() => new ExternalToolLibrary(file).Save(ping with { Arguments = ["{hots}"] }));

        new ExternalToolLibrary(file, backups).Delete(putty.Id);
        Assert.Equal([ping.Id], new ExternalToolLibrary(file).Tools.Select(t => t.Id));
    }

    [Fact]
    public void UnreadableToolFileThrowsAndIsNotOverwritten()
    {
        var file = PathOf("tools.json");
        // Invalid JSON, a null entry, and an entry with only an id and a name are each unreadable.
        foreach (var content in new[] { "{ not json", "[null]", """[{"id":"00000000-0000-0000-0000-000000000001","name":"x"}]""" })
        {
            File.WriteAllText(file, content);
            var library = new ExternalToolLibrary(file);
            Assert.Throws<InvalidDataException>(() => library.Tools);
            // Saving also reads the file first, so it throws as well and the file is left as it
            // was.
            Assert.Throws<InvalidDataException>(() => library.Save(new ExternalTool(Guid.NewGuid(), "a", "b", [])));
            Assert.Equal(content, File.ReadAllText(file));
        }
    }

    [Fact]
    public void PrepareFillsPlaceholdersIntoSeparateArguments()
    {
        var target = new ConnectionItem("web 1", ConnectionProtocol.SSH) { Host = "10.0.0.5", Port = 2222 };
        var tool = new ExternalTool(Guid.NewGuid(), "t", @"C:\Program Files\t.exe",
            ["{name}", "-l", "{USER}", "{host}:{port}", "{{literal}}", "", "say \"hi\"\\"]);
        var launch = ExternalTools.Prepare(tool, target, "bob smith");

        var start = launch.StartInfo();
        // Without the shell, each ArgumentList entry reaches the tool as its own argument, with no
        // further parsing.
        Assert.False(start.UseShellExecute);
        Assert.Equal(@"C:\Program Files\t.exe", start.FileName);
        Assert.Equal(["web 1", "-l", "bob smith", "10.0.0.5:2222", "{literal}", "", "say \"hi\"\\"], start.ArgumentList);
        // Preview shows the same launch as one command line: the path with a space is quoted, the
        // empty argument is "", quotes are escaped, and the trailing backslash is doubled before
        // the closing quote.
        Assert.Equal(@"""C:\Program Files\t.exe"" ""web 1"" -l ""bob smith"" 10.0.0.5:2222 {literal} """" ""say \""hi\""\\""",
            launch.Preview);

        // Unknown names, unbalanced braces and empty braces are each rejected.
        foreach (var bad in new[] { "{hostname}", "{host", "host}", "{}" })
            Assert.Throws<FormatException>(() => ExternalTools.Prepare(tool with { Arguments = [bad] }, target, ""));
    }

    [Fact]
    public void ExternalAppRunsTheToolItNamesAndFailsWithoutIt()
    {
        var item = new ConnectionItem("db", ConnectionProtocol.ExtApp) { Host = "db.local", ExtApp = "ping" };
        var tools = new[] { new ExternalTool(Guid.NewGuid(), "Ping", "/bin/ping", ["-c1", "{host}"]) };
        // The lookup ignores case, so "ping" finds the tool named "Ping", and the item's host
        // fills {host}.
        Assert.Equal(["-c1", "db.local"], ExternalApp.Prepare(item, tools, "").StartInfo().ArgumentList);

        item.ExtApp = "Traceroute";
        // An unknown tool name and a missing name both throw rather than launching anything.
        Assert.Throws<KeyNotFoundException>(() => ExternalApp.Prepare(item, tools, ""));
        item.ExtApp = null;
        Assert.Throws<KeyNotFoundException>(() => ExternalApp.Prepare(item, tools, ""));
    }

    [Fact]
    public void SshProfilesSaveReplaceDeleteAndReload()
    {
        var file = PathOf("ssh-profiles.json");
        var library = new SshProfileLibrary(file, new Backups(PathOf("backups")));
        var settings = new SshOptions { JumpHost = "bastion", JumpPort = 2200, UseAgent = false };
        var jump = library.Save(" Jump ", settings);
        var plain = library.Save("Plain", new SshOptions());
        settings.JumpHost = "changed after saving";
        // Saving with an existing Id returns that Id and replaces both its name and its settings.
        Assert.Equal(jump, library.Save("Jump 2", new SshOptions { IdentityFile = "id_ed25519" }, jump));

        var reloaded = new SshProfileLibrary(file, null).Profiles;
        // A new library reads the file, and the profiles keep their saving order.
        Assert.Equal([(jump, "Jump 2"), (plain, "Plain")], reloaded.Select(p => (p.Id, p.Name)));
        // The reloaded settings are compared by value with a new SshOptions.
        Assert.Equal(new SshOptions { IdentityFile = "id_ed25519" }, reloaded[0].Settings);

        // Replaces the Plain profile with the settings as they are now, including the change made
        // above.
        library.Save("Jump", settings, plain);
        Assert.Equal("changed after saving", new SshProfileLibrary(file, null).Profiles[1].Settings.JumpHost);

        library.Delete(jump);
        Assert.Equal([plain], library.Profiles.Select(p => p.Id));
        // Saving under a deleted Id throws instead of adding it back, and a blank name is refused.
        Assert.Throws<IOException>(() => library.Save("gone", settings, jump));
        Assert.Throws<ArgumentException>(() => library.Save("  ", settings));
    }

    [Fact]
    public void ComponentCheckReportsAvailableMissingAndFailed()
    {
        File.WriteAllText(PathOf("a.txt"), "");
        // The probe's string becomes the detail of an Available state with no action; HasFiles
        // needs every listed file to exist.
        Assert.Equal(new ComponentCheck("A", ComponentState.Available, "found", ""),
            ComponentCheck.Run("A", () => ComponentCheck.HasFiles(_dir, ["a.txt"]) ? "found" : null, "no a", "install", "failed: {0}"));
        // A null result gives Missing, with the missing message and the install hint.
        Assert.Equal(new ComponentCheck("B", ComponentState.Missing, "no b", "install"),
            ComponentCheck.Run("B", () => ComponentCheck.HasFiles(_dir, ["a.txt", "sub/b.txt"]) ? "found" : null, "no b", "install", "failed: {0}"));
        // A thrown exception gives Failed, with its message put into the "{0}" format.
        Assert.Equal(new ComponentCheck("C", ComponentState.Failed, "failed: denied", "install"),
            ComponentCheck.Run("C", () => throw new UnauthorizedAccessException("denied"), "no c", "install", "failed: {0}"));
    }
}
