using System;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using MRemoteWin;

namespace MRemoteWin.Core;

/// <summary>What a TCP probe found. <see cref="Address"/> is the last address tried, null when
/// the name did not resolve; <see cref="Error"/> says why it failed, null on success or timeout.</summary>
public sealed record TcpProbeResult(
    string Host, int Port, IPAddress? Address, bool Succeeded, bool TimedOut, string? Error,
    TimeSpan Timeout, TimeSpan Elapsed);

/// <summary>Checks whether a host accepts a TCP connection on a port, without speaking any protocol.</summary>
public static class TcpProbe
{
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(5);

    /// <summary>Resolves the host and connects to its addresses in turn until one answers or the
    /// time runs out. Cancelling the token throws OperationCanceledException.</summary>
    public static async Task<TcpProbeResult> RunAsync(
        string host, int port, TimeSpan? timeout = null, CancellationToken cancellationToken = default)
    {
        var limit = timeout ?? DefaultTimeout;
        // Linking the caller's token with the timer makes resolution and every connect attempt
        // share one time budget. Each address does not get its own.
        using var timer = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timer.CancelAfter(limit);
        var clock = Stopwatch.StartNew();
        IPAddress? tried = null;
        // Reads tried and the clock when the result is built, so a result carries the last address
        // attempted and the time spent up to that point.
        TcpProbeResult Result(bool succeeded, bool timedOut, string? error) =>
            new(host, port, tried, succeeded, timedOut, error, limit, clock.Elapsed);
        try
        {
            var addresses = await Dns.GetHostAddressesAsync(host, timer.Token);
            string? error = null;
            foreach (var address in addresses)
            {
                tried = address;
                using var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                try
                {
                    // A refusal on one address falls through to the next one. The remaining time
                    // is not reset between addresses.
                    await socket.ConnectAsync(new IPEndPoint(address, port), timer.Token);
                    return Result(true, false, null);
                }
                catch (SocketException ex)
                {
                    error = ex.Message;
                }
            }
            // An empty address list leaves error null, so the failure still carries a
            // host-not-found message instead of none.
            return Result(false, false, error ?? new SocketException((int)SocketError.HostNotFound).Message);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return Result(false, true, null);
        }
        catch (Exception ex) when (ex is SocketException or ArgumentException)
        {
            // A name that does not resolve, or a port no connection can have.
            return Result(false, false, ex.Message);
        }
    }

    /// <summary>One line to show or copy: the address tried, the outcome in words, the time taken.</summary>
    public static string Summary(TcpProbeResult result)
    {
        // With an address, shows the endpoint; IPEndPoint puts IPv6 addresses in brackets. Without
        // one, shows the name and port as given.
        var tried = result.Address is { } address ? new IPEndPoint(address, result.Port).ToString() : $"{result.Host}:{result.Port}";
        if (result.Address is { } resolved && result.Host != resolved.ToString()) tried = $"{result.Host} ({tried})";
        var outcome = result.Succeeded ? Strings.TcpProbeConnected
            : result.TimedOut ? string.Format(Strings.TcpProbeTimedOut, (int)result.Timeout.TotalSeconds)
            : result.Error ?? "";
        return $"{tried} — {outcome} — {result.Elapsed.TotalMilliseconds.ToString("0", CultureInfo.CurrentCulture)} ms";
    }
}
