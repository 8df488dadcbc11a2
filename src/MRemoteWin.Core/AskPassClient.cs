using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;

namespace MRemoteWin.Core;

/// <summary>
/// Helper side of the SSH_ASKPASS protocol: connects to the manager's pipe, asks once
/// and waits for the answer. Used by mrm-askpass.exe.
/// </summary>
public static class AskPassClient
{
    /// <summary>
    /// Asks the manager for <paramref name="prompt"/>. Returns the answer, or <c>null</c>
    /// when the user cancelled or the manager is absent (no pipe / pipe gone). Retries
    /// briefly on I/O errors and unreadable answers.
    /// </summary>
    public static string? Ask(string pipeName, string prompt, int timeoutMs = 10_000)
    {
        // At most three tries, 100 ms apart. A timeout or a refused pipe ends them at once; only
        // I/O errors and unreadable answers go round again.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                using var pipe = new NamedPipeClientStream(
                    ".", pipeName, PipeDirection.InOut, PipeOptions.CurrentUserOnly);
                // A pipe that is not there within timeoutMs throws TimeoutException, which returns
                // null rather than being retried.
                pipe.Connect(timeoutMs);
                var writer = new StreamWriter(pipe, AskPassProtocol.Utf8, leaveOpen: true)
                    { NewLine = "\n" };
                writer.WriteLine(AskPassProtocol.Request(prompt));
                writer.Flush();
                var reader = new StreamReader(pipe, AskPassProtocol.Utf8, false, 1024, leaveOpen: true);
                if (AskPassProtocol.TryParseAnswer(reader.ReadLine(), out var answer))
                    return answer;
            }
            catch (Exception ex) when (ex is TimeoutException or UnauthorizedAccessException)
            {
                return null;                 // manager gone / not ours: fail closed
            }
            catch (IOException)
            {
                // Pipe busy or broken: try again.
            }
            Thread.Sleep(100);
        }

        // After three failed tries the helper reports null, the same as a cancel.
        return null;
    }
}
