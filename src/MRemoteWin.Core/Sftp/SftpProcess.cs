using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;

namespace MRemoteWin.Core;

/// <summary>
/// The SFTP window's child (ssh with the sftp subsystem) and the client over its pipes. ssh's
/// messages on its error output are kept, the latest one, to say why the connection ended.
/// </summary>
public sealed class SftpProcess : IDisposable
{
    private readonly Process _process;
    /// <summary>
    /// Volatile because the error-output event thread writes this while the client's thread reads
    /// it.
    /// </summary>
    private volatile string? _lastError;
    private int _disposed;

    /// <summary>Starts <paramref name="exe"/> with exactly <paramref name="environment"/>; Win32Exception when it cannot start.</summary>
    public SftpProcess(string exe, IReadOnlyList<string> args, IReadOnlyDictionary<string, string> environment)
    {
        var start = new ProcessStartInfo(exe)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        // Cleared first so the child sees only the given variables and nothing inherited.
        start.Environment.Clear();
        foreach (var (name, value) in environment) start.Environment[name] = value;

        _process = Process.Start(start) ?? throw new Win32Exception();
        // Drained all along, or ssh would stall on a full pipe.
        _process.ErrorDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) _lastError = e.Data.Trim(); };
        _process.BeginErrorReadLine();
        // The base streams carry the binary packets raw, bypassing the text reader and writer.
        Client = new SftpClient(_process.StandardInput.BaseStream, _process.StandardOutput.BaseStream, () => _lastError);
    }

    public SftpClient Client { get; }

    /// <summary>
    /// Called once the handshake has worked, i.e. ssh has signed in: what it said while signing in
    /// (banners, host-key notes) is forgotten, so a later failure quotes only what ssh says after.
    /// </summary>
    public void Authenticated() => _lastError = null;

    /// <summary>Kills the child; the client's calls fail from then on.</summary>
    public void Dispose()
    {
        // Interlocked makes every Dispose after the first, from any thread, a no-op.
        if (System.Threading.Interlocked.Exchange(ref _disposed, 1) != 0) return;
        // The whole tree is killed, so nothing ssh started outlives the window.
        try { _process.Kill(entireProcessTree: true); }
        catch (Exception e) when (e is InvalidOperationException or Win32Exception) { } // already gone
        _process.Dispose();
    }
}
