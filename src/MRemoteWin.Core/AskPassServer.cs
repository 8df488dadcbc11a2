using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;

namespace MRemoteWin.Core;

/// <summary>
/// Manager side of the SSH_ASKPASS protocol: listens on a pipe of the current user's only,
/// takes one request line per connection from <see cref="AskPassClient"/> and writes one
/// answer line back (<c>CANCEL</c> when the answer function gives null).
/// </summary>
public sealed class AskPassServer : IAsyncDisposable
{
    private readonly Func<string, Task<string?>> _answer;
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _loop;

    public AskPassServer(Func<string, Task<string?>> answer)
    {
        _answer = answer;
        // A new random name for each server, so each manager has its own pipe to give its helpers.
        PipeName = "mrm-askpass-" + Guid.NewGuid().ToString("N");
        _loop = Task.Run(ListenAsync);
    }

    /// <summary>The name the helper is given in MRM_ASKPASS_PIPE.</summary>
    public string PipeName { get; }

    private async Task ListenAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            // A fresh instance is made for every connection before waiting, so several helpers can
            // be served at once. CurrentUserOnly refuses clients of other users.
            var pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            try
            {
                await pipe.WaitForConnectionAsync(_stop.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is OperationCanceledException or IOException or ObjectDisposedException)
            {
                await pipe.DisposeAsync().ConfigureAwait(false);
                // Only cancellation ends the loop. Any other failed wait drops this instance and
                // waits on a new one.
                if (_stop.IsCancellationRequested) return;
                continue;
            }
            // Not awaited, so a slow answer (the user typing) does not hold up the next helper.
            // ServeAsync catches its own expected errors.
            _ = Task.Run(() => ServeAsync(pipe));
        }
    }

    private async Task ServeAsync(NamedPipeServerStream pipe)
    {
        await using (pipe)
        {
            try
            {
                var reader = new StreamReader(pipe, AskPassProtocol.Utf8, false, 1024, leaveOpen: true);
                var line = await reader.ReadLineAsync(_stop.Token).ConfigureAwait(false);
                // A line that is not a request closes the connection with nothing written back.
                if (!AskPassProtocol.TryParseRequest(line, out var prompt)) return;
                var answer = await _answer(prompt).ConfigureAwait(false);
                var writer = new StreamWriter(pipe, AskPassProtocol.Utf8, leaveOpen: true) { NewLine = "\n" };
                await writer.WriteLineAsync(AskPassProtocol.Answer(answer)).ConfigureAwait(false);
                await writer.FlushAsync().ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException)
            {
                // The helper went away, or the server is closing.
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        // Only the listen loop is awaited. Connections still being served stop their read on the
        // cancelled token.
        try { await _loop.ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        // Disposed only after the loop has finished using it.
        _stop.Dispose();
    }
}
