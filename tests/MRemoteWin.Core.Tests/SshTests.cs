/*
 * Tests how SSH and SFTP launches are built from a connection item, and how their prompts are
 * answered. They check argument order, and which hosts, jump settings and extra arguments make a
 * launch refuse to build. They also check Windows command-line quoting and the environment block
 * layout. An end-to-end run sends ssh-keygen's passphrase prompt through the askpass helper and
 * pipe server, and a final test shows which prompts the responder answers from the stored password
 * and which it sends to the user.
 */
using System.Diagnostics;
using MRemoteWin.Core;

namespace MRemoteWin.Core.Tests;

public class SshTests
{
    /// <summary>
    /// Fixed name, SSH protocol and port 2222, so every expected list below contains "-p", "2222";
    /// without options the item gets a default SshOptions.
    /// </summary>
    private static ConnectionItem Item(string host = "srv.example", SshOptions? ssh = null) =>
        new("c", ConnectionProtocol.SSH) { Host = host, Port = 2222, Ssh = ssh ?? new SshOptions() };

    [Fact]
    public void LaunchArgumentsCarryTheConnectionsOptions()
    {
        // Every ssh launch starts with a log file and a log level: VERBOSE when the last Create
        // argument is false, DEBUG at index 3 when it is true.
        var log = new[] { "-E", "ssh.log", "-o", "LogLevel=VERBOSE" };
        // Order: log options, port, login name, then the host as the final argument.
        Assert.Equal([.. log, "-p", "2222", "-l", "bob", "srv.example"], SshLaunch.Create(Item(), "bob", "ssh.log", false)!.Arguments);
        Assert.Equal("LogLevel=DEBUG", SshLaunch.Create(Item(), "bob", "ssh.log", true)!.Arguments[3]);

        // The key path with a space stays one argument; IdentitiesOnly adds IdentitiesOnly=yes and
        // UseAgent = false adds IdentityAgent=none, both after -i.
        var key = new SshOptions { IdentityFile = @"C:\keys\my key", IdentitiesOnly = true, UseAgent = false };
        Assert.Equal([.. log, "-p", "2222", "-l", "bob", "-i", @"C:\keys\my key", "-o", "IdentitiesOnly=yes", "-o", "IdentityAgent=none", "srv.example"],
            SshLaunch.Create(Item(ssh: key), "bob", "ssh.log", false)!.Arguments);

        // The jump user, host and port are joined into a single -J value, "ops@bastion:2200".
        var jump = new SshOptions { JumpHost = "bastion", JumpUser = "ops", JumpPort = 2200 };
        Assert.Equal([.. log, "-p", "2222", "-l", "bob", "-J", "ops@bastion:2200", "srv.example"],
            SshLaunch.Create(Item(ssh: jump), "bob", "ssh.log", false)!.Arguments);

        // Extra arguments are split like shell words: runs of spaces separate, single or double
        // quotes group words and are dropped, and the backslash inside double quotes is kept (C:\a
        // b). The SFTP list has no log options and ends with "-s", the host, "sftp".
        var extra = new SshOptions { ExtraArguments = "-o ServerAliveInterval=30  -o 'ProxyCommand=nc -X 5 %h %p' -o \"User Known=C:\\a b\"" };
        Assert.Equal(["-p", "2222", "-l", "bob", "-o", "ServerAliveInterval=30", "-o", "ProxyCommand=nc -X 5 %h %p", "-o", @"User Known=C:\a b", "-s", "srv.example", "sftp"],
            SftpLaunch.Arguments(Item(ssh: extra), "bob"));

        // Refused: hosts that read as options or shell words, an unsafe jump, an open quote.
        Assert.Null(SshLaunch.Create(Item("-oProxyCommand=calc"), "bob", "l", false));
        Assert.Null(SshLaunch.Create(Item("a;b"), "bob", "l", false));
        Assert.Null(SshLaunch.Create(Item("a b"), "bob", "l", false));
        Assert.Null(SftpLaunch.Arguments(Item(ssh: new SshOptions { JumpHost = "x$(id)" }), "bob"));
        Assert.Null(SftpLaunch.Arguments(Item(ssh: new SshOptions { JumpHost = "b", JumpUser = "-x" }), "bob"));
        Assert.Null(SftpLaunch.Arguments(Item(ssh: new SshOptions { ExtraArguments = "-o 'open" }), "bob"));
        // A safe token may hold a backslash, non-ASCII letters, a dot and @, but it may not be
        // empty.
        Assert.True(SshLaunch.IsSafeToken(@"CORP\çağrı.x@y"));
        Assert.False(SshLaunch.IsSafeToken(""));
    }

    [Fact]
    public void CommandLineAndEnvironmentBlockFollowWindowsRules()
    {
        // The exe path is quoted, and plain arguments stay bare even with a backslash. An empty
        // argument becomes "", and a space or quote forces quotes. Backslashes are doubled only
        // before a quote: "e d\" ends with two backslashes, and a\"b gives 2×1+1 = 3 backslashes
        // before the escaped quote.
        Assert.Equal("\"C:\\ssh\\ssh.exe\" -p a\\b \"x y\" \"\" \"q\\\"s\" \"e d\\\\\" \"a\\\\\\\"b\"",
            SshLaunch.CommandLine(@"C:\ssh\ssh.exe", ["-p", @"a\b", "x y", "", "q\"s", @"e d\", "a\\\"b"]));
        // Entries are "name=value" ended by NUL and ordered without regard to case (A, b, C). An
        // empty value still gives "C=", and one more NUL closes the block.
        Assert.Equal("A=1\0b=2\0C=\0\0", SshLaunch.EnvironmentBlock(new Dictionary<string, string> { ["C"] = "", ["b"] = "2", ["A"] = "1" }));
        // With no variables the block is just the two terminating NULs.
        Assert.Equal("\0\0", SshLaunch.EnvironmentBlock(new Dictionary<string, string>()));
    }

    [Fact]
    public async Task OpenSshAsksThroughTheBuiltHelper()
    {
        // The askpass helper is reached through a /bin/sh script, which cannot run here on
        // Windows.
        if (OperatingSystem.IsWindows()) return; // the helper is started through a shell script
        var dir = Directory.CreateTempSubdirectory("mrm-ssh-").FullName;
        try
        {
            var key = Path.Combine(dir, "key");
            // Makes an ed25519 key encrypted with "pass phrase"; a null environment lets the tool
            // inherit this process's.
            Run("ssh-keygen", ["-q", "-t", "ed25519", "-N", "pass phrase", "-C", "", "-f", key], null);
            var script = Path.Combine(dir, "askpass");
            // The script runs the built helper with dotnet and passes all of ssh's arguments on.
            File.WriteAllText(script, $"#!/bin/sh\nexec dotnet '{Path.Combine(AppContext.BaseDirectory, "mrm-askpass.dll")}' \"$@\"\n");
            // SSH_ASKPASS names a program to execute, so the owner needs the execute bit.
            File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

            var questions = new List<AskPassQuestion>();
            // Arguments: the connection's options, a getter for the stored password, a callback
            // that asks the user, and the password prompt expected for this connection. The lock
            // guards the list in case the callback runs off the test's thread.
            var responder = AskPassResponder.ForConnection(new SshOptions(), () => "stored", q =>
            {
                lock (questions) questions.Add(q);
                return Task.FromResult<string?>("pass phrase");
            }, "bob@srv's password:");
            // The server answers each question that arrives on its pipe through the responder, and
            // is disposed when the test ends.
            await using var server = new AskPassServer(responder.AnswerAsync);
            // Points askpass at the script and the server's pipe, and forces its use even without
            // a display.
            var environment = SshLaunch.BuildEnvironment(CurrentEnvironment(), script, server.PipeName);
            Assert.Equal("force", environment["SSH_ASKPASS_REQUIRE"]);

            // ssh-keygen reads the passphrase the way ssh does: through SSH_ASKPASS when forced.
            var publicKey = Run("ssh-keygen", ["-y", "-f", key], environment);
            // Deriving the public key from the encrypted private key only works if the typed
            // passphrase reached ssh-keygen.
            Assert.Equal(File.ReadAllText(key + ".pub").Trim(), publicKey.Trim());
            // A passphrase prompt is not the connection's password prompt, so the user was asked
            // exactly once and "stored" was not used.
            Assert.True(Assert.Single(questions).IsSecret);
        }
        finally { Directory.Delete(dir, true); }
    }

    /// <summary>This process's environment, as the program hands it to ssh.</summary>
    internal static Dictionary<string, string> CurrentEnvironment() =>
        Environment.GetEnvironmentVariables().Cast<System.Collections.DictionaryEntry>()
            .ToDictionary(e => (string)e.Key, e => (string?)e.Value ?? "");

    /// <summary>
    /// Runs a tool and returns its standard output, failing the test on a non-zero exit. A given
    /// environment replaces the inherited one rather than adding to it.
    /// </summary>
    private static string Run(string exe, string[] args, Dictionary<string, string>? environment)
    {
        var start = new ProcessStartInfo(exe) { RedirectStandardOutput = true, RedirectStandardInput = true, UseShellExecute = false };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        if (environment is not null)
        {
            start.Environment.Clear();
            foreach (var (name, value) in environment) start.Environment[name] = value;
        }
        using var process = Process.Start(start)!;
        // With input closed, a tool that falls back to reading the terminal gets end of input
        // instead of waiting.
        process.StandardInput.Close();
        // Output is read to the end before waiting, so a full output pipe cannot stall the child.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        return output;
    }

    [Fact]
    public async Task ResponderAnswersEachKindOfPrompt()
    {
        var asked = new List<AskPassQuestion>();
        // The getter closes over this variable, so setting it to null later changes what the
        // responder sees.
        string? stored = "s3cret";
        var responder = AskPassResponder.ForConnection(new SshOptions(), () => stored,
            q => { asked.Add(q); return Task.FromResult<string?>("typed"); }, "bob@Srv's password:");

        // The prompt matches the configured one despite the host's case and the trailing space, so
        // the stored password is the answer.
        Assert.Equal("s3cret", await responder.AnswerAsync("bob@srv's password: "));   // ssh lowercases the host
        // Asked again: the stored one was refused, so the user types it.
        Assert.Equal("typed", await responder.AnswerAsync("bob@srv's password: "));
        // Prompts after this are not checked for answers, only for what reaches the user.
        await responder.AnswerAsync("ops@bastion's password: ");
        await responder.AnswerAsync("Enter passphrase for key '/home/bob/.ssh/id_ed25519': ");
        await responder.AnswerAsync("The authenticity of host 'srv' can't be established.\nAre you sure you want to continue connecting (yes/no/[fingerprint])? ");
        await responder.AnswerAsync("(bob@srv) Password: ");
        await responder.AnswerAsync("Verification code: ");
        // In order: the repeat password, the jump host's password, the key passphrase, the
        // host-key question, the keyboard-interactive password and the verification code; only the
        // host-key question and the code count as not secret.
        Assert.Equal([true, true, true, false, true, false], asked.Select(q => q.IsSecret));
        // The prompt reaches the user unchanged, trailing space included.
        Assert.Equal("ops@bastion's password: ", asked[1].Prompt);

        // Nothing stored: the very first ask goes to the user.
        stored = null;
        var fresh = AskPassResponder.ForConnection(new SshOptions(), () => stored, q => Task.FromResult<string?>(null), "bob@srv's password:");
        // When the user gives no answer, null is passed back instead of a password.
        Assert.Null(await fresh.AnswerAsync("bob@srv's password:"));
    }
}
