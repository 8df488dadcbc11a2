/*
 * Reads the pipe name from MRM_ASKPASS_PIPE, sends the first argument as the prompt, and writes
 * the answer plus a newline to stdout, exiting 1 when either is missing.
 */
using System;
using MRemoteWin.Core;

internal class Program
{
    private static int Main(string[] args)
    {
        string pipe = Environment.GetEnvironmentVariable("MRM_ASKPASS_PIPE");
        if (string.IsNullOrEmpty(pipe)) return 1;
        string prompt = args.Length > 0 ? args[0] : "";
        string answer = AskPassClient.Ask(pipe, prompt, timeoutMs: 10_000);
        // Null covers a user cancel, an unreachable manager and three failed attempts alike.
        if (answer is null) return 1;
        using var stdout = Console.OpenStandardOutput();
        stdout.Write(AskPassProtocol.Utf8.GetBytes(answer + "\n"));
        return 0;
    }
}
