using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace MRemoteWin.Core;

/// <summary>
/// The program's log: the newest entries in memory for the pane, and, given a folder, every entry
/// written to <c>latest.log</c> there. A restart or a full file moves latest.log aside to a dated
/// file; at most maxFiles log files (latest.log included) are kept, the oldest removed first.
/// </summary>
public sealed class LogStore : IDisposable
{
    /// <summary>
    /// Prune and Roll look only at the moved-aside files; this live file is counted separately
    /// against maxFiles.
    /// </summary>
    public const string LatestFileName = "latest.log";
    private const string ArchivePrefix = "log-";

    private readonly object _lock = new();
    private readonly List<LogEntry> _entries = [];
    private readonly string? _directory;
    private readonly int _maxEntries;
    private readonly int _maxFiles;
    private readonly long _maxFileBytes;
    private readonly Func<DateTimeOffset> _clock;
    private readonly Action<Exception>? _writeFailed;
    private StreamWriter? _writer;

    /// <param name="directory">The folder for the log files; null keeps the log in memory only.</param>
    /// <param name="maxEntries">Entries kept in memory; the oldest go first.</param>
    /// <param name="maxFiles">Log files kept in the folder, latest.log included.</param>
    /// <param name="maxFileBytes">Size past which latest.log is moved aside and a new one begun.</param>
    /// <param name="clock">The time entries and moved-aside files are stamped with; the local clock when null.</param>
    /// <param name="writeFailed">Told when the folder cannot be written; the log then goes on in memory only.</param>
    public LogStore(string? directory, int maxEntries = 5000, int maxFiles = 7, long maxFileBytes = 4_000_000,
                    Func<DateTimeOffset>? clock = null, Action<Exception>? writeFailed = null)
    {
        _directory = directory;
        _maxEntries = maxEntries;
        _maxFiles = maxFiles;
        _maxFileBytes = maxFileBytes;
        _clock = clock ?? (() => DateTimeOffset.Now);
        _writeFailed = writeFailed;
        // Without a folder there is no writer, so Add keeps entries in memory only.
        if (directory is null) return;
        Guarded(() =>
        {
            Directory.CreateDirectory(directory);
            // A run's log starts clean; the previous run's stays beside it.
            var latest = Path.Combine(directory, LatestFileName);
            // An empty latest.log is appended to, not moved aside. Prune still runs so the file
            // limit holds from the start.
            if (File.Exists(latest) && new FileInfo(latest).Length > 0) Roll();
            else Prune();
            Open();
        });
    }

    /// <summary>Raised on the thread that added the entry.</summary>
    public event Action<LogEntry>? EntryAdded;

    /// <summary>A snapshot of the entries kept, oldest first.</summary>
    public IReadOnlyList<LogEntry> All
    {
        // A copy is returned under the lock, so callers can enumerate while other threads keep
        // adding.
        get { lock (_lock) return _entries.ToArray(); }
    }

    /// <summary>Logs a line; safe from any thread.</summary>
    public void Add(LogLevel level, LogSource source, string message, Guid? connectionId = null, string? connectionName = null)
    {
        LogEntry entry;
        lock (_lock)
        {
            // Id and date are taken inside the lock, so entries in memory and in the file stand in
            // date order.
            entry = new LogEntry(Guid.NewGuid(), _clock(), level, source, message, connectionId, connectionName);
            _entries.Add(entry);
            // Keeps the newest _maxEntries; with 5000 kept, the 5001st entry drops the oldest.
            if (_entries.Count > _maxEntries) _entries.RemoveRange(0, _entries.Count - _maxEntries);
            if (_writer is { } writer)
            {
                Guarded(() =>
                {
                    writer.WriteLine(Line(entry));
                    // Checked after the write, so the line that crosses the limit stays in the
                    // file moved aside.
                    if (writer.BaseStream.Length >= _maxFileBytes)
                    {
                        // The writer is closed first, so later lines go to a fresh latest.log and
                        // not to the file moved aside.
                        Close();
                        Roll();
                        Open();
                    }
                });
            }
        }
        // Raised outside the lock, so a slow handler does not hold up other threads logging.
        EntryAdded?.Invoke(entry);
    }

    /// <summary>Whether the pane shows an entry: of the scoped connection (any when null), at the level
    /// or above, and holding the search text (in the message or the connection's name) when there is one.</summary>
    public static bool Matches(LogEntry entry, Guid? scope, LogLevel level, string search)
    {
        if (scope is { } id && entry.ConnectionId != id) return false;
        // Relies on LogLevel's declared order: Warning passes a Warning filter and an Info one,
        // not an Error one.
        if (entry.Level < level) return false;
        var text = search.Trim();
        return text.Length == 0
            || entry.Message.Contains(text, StringComparison.CurrentCultureIgnoreCase)
            || entry.ConnectionName?.Contains(text, StringComparison.CurrentCultureIgnoreCase) == true;
    }

    /// <summary>An exported log: who wrote it and what it shows, then one line an entry.</summary>
    public static string ExportText(IEnumerable<LogEntry> entries, LogExportInfo info, string description, DateTimeOffset now)
    {
        var text = new StringBuilder()
            .AppendLine($"{AppInfo.Name} {info.AppVersion}")
            .AppendLine($"OS: {info.OsVersion} ({info.Architecture})")
            .AppendLine($"Log: {description}")
            .AppendLine($"Exported: {now.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture)}")
            .AppendLine();
        foreach (var entry in entries) text.AppendLine(Line(entry));
        return text.ToString();
    }

    /// <summary>An entry as one line of a log file.</summary>
    private static string Line(LogEntry e)
    {
        // Entries without a connection name get no bracket at all.
        var connection = e.ConnectionName is { } name ? $" [{name}]" : "";
        // The level is padded to 7, the length of "Warning", so messages line up; the invariant
        // culture keeps dates the same on every locale.
        return $"{e.Date.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)} {e.Level,-7} {e.Source}{connection} {e.Message}";
    }

    private void Open()
    {
        var stream = new FileStream(Path.Combine(_directory!, LatestFileName), FileMode.Append, FileAccess.Write,
                                    FileShare.ReadWrite | FileShare.Delete);
        // No BOM, so appending to an existing latest.log never puts one mid-file; AutoFlush puts
        // each line in the file as it is written.
        _writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
    }

    private void Close()
    {
        _writer?.Dispose();
        _writer = null;
    }

    /// <summary>Moves latest.log aside under the time it ends, then drops the oldest files past the limit.</summary>
    private void Roll()
    {
        // Stamped with the time of the roll, which is when the moved file's last line was written.
        File.Move(Path.Combine(_directory!, LatestFileName), StampedFiles.NewPath(_directory!, ArchivePrefix, _clock(), ".log"));
        Prune();
    }

    private void Prune()
    {
        // latest.log counts as one of _maxFiles, so only _maxFiles - 1 stamped files stay; with 7,
        // the six newest. Math.Max covers a limit of 0 or less.
        var older = StampedFiles.NewestFirst(_directory!, ArchivePrefix, ".log").Skip(Math.Max(0, _maxFiles - 1));
        foreach (var file in older) File.Delete(file);
    }

    /// <summary>A log that cannot be written must not take the program down: the file stops, memory goes on.</summary>
    private void Guarded(Action write)
    {
        try
        {
            write();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // With the writer gone Add skips the file from then on; nothing reopens it, and
            // entries stay in memory.
            Close();
            _writeFailed?.Invoke(e);
        }
    }

    public void Dispose()
    {
        // Taken under the lock, so the writer is never closed in the middle of a line.
        lock (_lock) Close();
    }
}
