/*
 * Tests the askpass helper end to end and its line protocol directly. RunHelper starts the built
 * helper assembly through dotnet as a separate process, points it at an AskPassServer's pipe
 * through MRM_ASKPASS_PIPE, and returns its exit code and standard output. The protocol test calls
 * the parse methods without any process.
 */
using System.Diagnostics;
using MRemoteWin.Core;

namespace MRemoteWin.Core.Tests;

public class AskPassTests
{
    /// <summary>Runs the built mrm-askpass with the given pipe (none when null) and prompt.</summary>
    internal static (int Exit, string Output) RunHelper(string? pipe, string prompt)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "mrm-askpass.dll"));
        start.ArgumentList.Add(prompt);
        // The variable is removed first, so a value inherited from the test runner's environment
        // cannot reach the helper when no pipe is passed.
        start.Environment.Remove("MRM_ASKPASS_PIPE");
        if (pipe is not null) start.Environment["MRM_ASKPASS_PIPE"] = pipe;
        using var process = Process.Start(start)!;
        // Output is read to the end before WaitForExit, so a full output pipe cannot block the
        // helper while the test waits for it to exit.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    [Fact]
    public async Task HelperPrintsTheServersAnswer()
    {
        string? seen = null;
        // The handler records the prompt it was sent and answers with non-ASCII text, so the round
        // trip shows the text arrives unchanged, followed by a single newline.
        await using var server = new AskPassServer(p => { seen = p; return Task.FromResult<string?>("s3cret ü"); });
        var (exit, output) = RunHelper(server.PipeName, "alice@host's password:");
        Assert.Equal(0, exit);
        Assert.Equal("s3cret ü\n", output);
        Assert.Equal("alice@host's password:", seen);
    }

    [Fact]
    public async Task HelperFailsOnCancelAndWithoutPipe()
    {
        // A null answer from the handler counts as a cancel. Both it and a missing pipe end the
        // helper with exit code 1.
        await using var server = new AskPassServer(_ => Task.FromResult<string?>(null));
        Assert.Equal(1, RunHelper(server.PipeName, "Passphrase:").Exit);
        Assert.Equal(1, RunHelper(null, "Passphrase:").Exit);
    }

    [Fact]
    public void ProtocolRefusesForeignAndBrokenLines()
    {
        Assert.True(AskPassProtocol.TryParseRequest(AskPassProtocol.Request("pw?"), out var prompt));
        Assert.Equal("pw?", prompt);
        // A line with an unknown verb is refused, as is an OK answer whose payload is not valid
        // Base64.
        Assert.False(AskPassProtocol.TryParseRequest("HELLO abc", out _));
        Assert.False(AskPassProtocol.TryParseAnswer("OK !!notbase64", out _));
        Assert.True(AskPassProtocol.TryParseAnswer("CANCEL", out var none));
        Assert.Null(none);
    }
}
