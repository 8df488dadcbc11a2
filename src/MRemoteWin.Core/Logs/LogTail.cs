using System;
using System.IO;
using System.Text;
using System.Threading;

namespace MRemoteWin.Core;

/// <summary>
/// Follows a log file another process appends to (ssh's <c>-E</c> file) and hands each whole new
/// line, without its line break, to a callback on a pool thread. A line still being written waits
/// until its end arrives. Disposing reads what is there one last time, so the lines a process
/// wrote just before it exited (usually the reason) are not lost.
/// </summary>
public sealed class LogTail : IDisposable
{
    private static readonly TimeSpan Interval = TimeSpan.FromMilliseconds(100);

    private readonly string _path;
    private readonly Action<string> _onLine;
    private readonly object _lock = new();
    /// <summary>
    /// One decoder lives across reads, so a UTF-8 character split between two reads still decodes
    /// whole.
    /// </summary>
    private readonly Decoder _decoder = new UTF8Encoding(false).GetDecoder();
    private readonly StringBuilder _pending = new();
    private readonly byte[] _bytes = new byte[8192];
    private readonly char[] _chars = new char[8192];
    private readonly Timer _timer;
    private FileStream? _stream;
    private bool _disposed;

    public LogTail(string path, Action<string> onLine)
    {
        _path = path;
        _onLine = onLine;
        // The first poll runs at once; Poll takes the lock, so a slow read never overlaps the next
        // tick.
        _timer = new Timer(_ => Poll(), null, TimeSpan.Zero, Interval);
    }

    private void Poll()
    {
        lock (_lock)
        {
            if (_disposed) return;
            ReadNew();
        }
    }

    private void ReadNew()
    {
        try
        {
            // The writer holds the file open for writing, so it is shared both ways.
            _stream ??= new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // The stream stays open and keeps its position, so each poll reads only what was
            // appended since the last.
            int read;
            while ((read = _stream.Read(_bytes, 0, _bytes.Length)) > 0)
            {
                _pending.Append(_chars, 0, _decoder.GetChars(_bytes, 0, read, _chars, 0));
                int end;
                while ((end = IndexOf(_pending, '\n')) >= 0)
                {
                    // CRLF and LF line ends both give the line without its break.
                    var line = _pending.ToString(0, end).TrimEnd('\r');
                    // Text after the last line break stays in _pending until the rest of its line
                    // arrives.
                    _pending.Remove(0, end + 1);
                    _onLine(line);
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Not there yet, or gone: the next poll tries again.
        }
    }

    /// <summary>
    /// StringBuilder has no IndexOf of its own; this avoids copying the pending text to a string
    /// each time.
    /// </summary>
    private static int IndexOf(StringBuilder text, char c)
    {
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] == c) return i;
        }
        return -1;
    }

    public void Dispose()
    {
        // The timer stops first; a tick already running waits on the lock and then returns on
        // _disposed.
        _timer.Dispose();
        lock (_lock)
        {
            if (_disposed) return;
            ReadNew();
            // Set only after the final read, so that read still runs.
            _disposed = true;
            _stream?.Dispose();
            _stream = null;
        }
    }
}
