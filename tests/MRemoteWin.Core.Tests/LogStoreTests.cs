/*
 * Tests LogStore's in-memory list, its filtering, its export text and the log files it rolls
 * across restarts, then LogTail, which hands on whole lines another writer appends to a file, and
 * SshLog, which sorts OpenSSH output lines by level. Each test gets its own temp folder path,
 * created only by the tests that need it and deleted in Dispose when present.
 */
using System.Collections.Concurrent;
using System.Text;
using MRemoteWin.Core;

namespace MRemoteWin.Core.Tests;

public sealed class LogStoreTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "mrm-logs-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    [Fact]
    public async Task EntriesFromManyThreadsArriveAndTheCapDropsTheOldest()
    {
        // No folder is given, so this log stays in memory, holding at most 1000 entries.
        using var log = new LogStore(null, maxEntries: 1000, maxFiles: 7);
        var raised = new ConcurrentBag<LogEntry>();
        log.EntryAdded += raised.Add;
        // Eight threads add 100 entries each at the same time.
        await Task.WhenAll(Enumerable.Range(0, 8).Select(t => Task.Run(() =>
        {
            for (var i = 0; i < 100; i++) log.Add(LogLevel.Info, LogSource.App, $"{t}:{i}");
        })));
        Assert.Equal(800, log.All.Count);
        // Each of the 800 entries raised EntryAdded once with a distinct id, and sorted by id the
        // raised entries equal the stored ones.
        Assert.Equal(800, raised.Select(e => e.Id).Distinct().Count());
        Assert.Equal(log.All.OrderBy(e => e.Id), raised.OrderBy(e => e.Id));

        var before = log.All;
        // 300 more bring the total to 1100, so the cap of 1000 drops the oldest 100.
        for (var i = 0; i < 300; i++) log.Add(LogLevel.Debug, LogSource.App, $"late {i}");
        Assert.Equal(1000, log.All.Count);
        Assert.Equal(before.Skip(100), log.All.Take(700)); // the first 100 went
        Assert.Equal("late 299", log.All[^1].Message);
    }

    [Fact]
    public void MatchesTheScopeTheLevelAndAboveAndTheSearch()
    {
        var id = Guid.NewGuid();
        var entry = new LogEntry(Guid.NewGuid(), DateTimeOffset.Now, LogLevel.Warning, LogSource.Connection,
            "Connection refused", id, "Web Server");
        // No scope, Debug as the lowest level and an empty search let the entry through.
        Assert.True(LogStore.Matches(entry, null, LogLevel.Debug, ""));
        // The search is trimmed and ignores case.
        Assert.True(LogStore.Matches(entry, id, LogLevel.Warning, "  REFUSED "));
        // The search also looks at the connection name, and Info admits a Warning because the
        // level is a minimum.
        Assert.True(LogStore.Matches(entry, id, LogLevel.Info, "web serv"));
        Assert.False(LogStore.Matches(entry, Guid.NewGuid(), LogLevel.Debug, ""));
        // A scoped filter skips entries that have no connection id.
        Assert.False(LogStore.Matches(entry with { ConnectionId = null }, id, LogLevel.Debug, ""));
        // Error ranks above Warning, so this entry is filtered out.
        Assert.False(LogStore.Matches(entry, null, LogLevel.Error, ""));
        Assert.False(LogStore.Matches(entry, null, LogLevel.Debug, "timeout"));
    }

    [Fact]
    public void ExportTextHasTheHeaderThenOneLineAnEntry()
    {
        var date = new DateTimeOffset(2026, 3, 4, 5, 6, 7, 890, TimeSpan.Zero);
        var entries = new[]
        {
            new LogEntry(Guid.NewGuid(), date, LogLevel.Error, LogSource.Vnc, "auth failed", Guid.NewGuid(), "Lab"),
            new LogEntry(Guid.NewGuid(), date, LogLevel.Info, LogSource.App, "started", null, null),
        };
        // The header holds four lines: the version, the OS build with the architecture, the filter
        // description, then the export time with its offset; a blank line follows.
        var text = LogStore.ExportText(entries, new LogExportInfo("1.2.3", "10.0.26100.0", "x64"), "Lab, Errors",
            new DateTimeOffset(2026, 3, 4, 6, 0, 0, TimeSpan.FromHours(3)));
        var lines = text.Split(Environment.NewLine);
        Assert.Equal("mRemoteFG 1.2.3", lines[0]);
        Assert.Contains("10.0.26100.0", lines[1]);
        Assert.Contains("x64", lines[1]);
        Assert.Contains("Lab, Errors", lines[2]);
        Assert.Contains("2026-03-04 06:00:00 +03:00", lines[3]);
        Assert.Equal("", lines[4]);
        // Each entry line has the time to the millisecond, the level padded to a fixed width, the
        // source, the connection name in brackets when there is one, then the message.
        Assert.Equal("2026-03-04 05:06:07.890 Error   Vnc [Lab] auth failed", lines[5]);
        Assert.Equal("2026-03-04 05:06:07.890 Info    App started", lines[6]);
    }

    [Fact]
    public void FilesAreWrittenRolledAndPrunedAcrossRestarts()
    {
        var now = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
        // Every read of the clock moves it on a minute, so each run gets a distinct time.
        Func<DateTimeOffset> clock = () => now = now.AddMinutes(1);
        var latest = Path.Combine(_dir, "latest.log");
        // At most 3 files, with a size limit large enough not to roll within a run.
        using (var log = new LogStore(_dir, 100, 3, 1_000_000, clock, null))
        {
            log.Add(LogLevel.Info, LogSource.App, "first run ü");
            // Readable while the store writes to it, as an editor would open it.
            using var reader = new StreamReader(new FileStream(latest, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            Assert.EndsWith("first run ü", reader.ReadLine());
        }
        // Each restart sets the previous latest.log aside; with the file cap of 3, latest plus two
        // older runs remain.
        for (var run = 2; run <= 5; run++)
        {
            using var log = new LogStore(_dir, 100, 3, 1_000_000, clock, null);
            log.Add(LogLevel.Info, LogSource.App, $"run {run}");
        }
        var files = Directory.GetFiles(_dir).Select(Path.GetFileName).Order().ToArray();
        Assert.Equal(3, files.Length);
        Assert.Contains("latest.log", files);
        Assert.EndsWith("run 5" + Environment.NewLine, File.ReadAllText(latest));
        var kept = files.Where(f => f != "latest.log").Select(f => File.ReadAllText(Path.Combine(_dir, f!))).ToArray();
        Assert.Contains("run 3", kept[0]); // runs 1 and 2 were the oldest
        Assert.Contains("run 4", kept[1]);

        // Past the size limit latest.log starts over; the limit on files still holds.
        using (var log = new LogStore(_dir, 100, 3, 200, clock, null))
        {
            // Ten 60-character entries pass the 200 limit, so latest.log starts over while the
            // folder still holds three files.
            for (var i = 0; i < 10; i++) log.Add(LogLevel.Info, LogSource.App, new string('x', 60));
            Assert.True(new FileInfo(latest).Length < 200);
        }
        Assert.Equal(3, Directory.GetFiles(_dir).Length);
    }

    [Fact]
    public void AnUnwritableFolderIsReportedAndTheLogGoesOnInMemory()
    {
        // A file sitting at the folder's path makes creating the log folder fail.
        File.WriteAllText(_dir, "a file where the folder should be");
        try
        {
            Exception? failure = null;
            // The failure callback receives the IOException, and Add still keeps the entry in
            // memory.
            using var log = new LogStore(_dir, 10, 7, 1000, null, e => failure = e);
            log.Add(LogLevel.Error, LogSource.App, "still here");
            Assert.IsAssignableFrom<IOException>(failure);
            Assert.Equal("still here", Assert.Single(log.All).Message);
        }
        finally { File.Delete(_dir); }
    }

    [Fact]
    public void TailHandsOnWholeLinesAppendedByAnotherWriter()
    {
        Directory.CreateDirectory(_dir);
        var path = Path.Combine(_dir, "ssh.log");
        File.WriteAllText(path, "");
        var lines = new BlockingCollection<string>();
        // The writer shares read and write access so the tail can read while it holds the file
        // open.
        using var writer = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
        void Write(string s) { writer.Write(Encoding.UTF8.GetBytes(s)); writer.Flush(); }

        string? Next(int ms = 5000) => lines.TryTake(out var line, ms) ? line : null;

        // The tail hands each complete line to the callback, and Next waits for it.
        var tail = new LogTail(path, lines.Add);
        // Both CR LF and a lone LF end a line, and neither ending is handed on.
        Write("Warning: Permanently added 'h' (ED25519) to the list of known hosts.\r\nAuthen");
        Assert.Equal("Warning: Permanently added 'h' (ED25519) to the list of known hosts.", Next());
        Assert.Null(Next(400)); // half a line waits for its end
        var e = Encoding.UTF8.GetBytes("\u00e9");
        Write("ticated to h ([10.0.0.5]:22) using \"password\".\n");
        writer.Write(e, 0, 1); // a character split across writes
        writer.Flush();
        // The first byte of the split character stays unread, so it reaches no line yet.
        Assert.Equal("Authenticated to h ([10.0.0.5]:22) using \"password\".", Next());
        writer.Write(e, 1, 1);
        Write("t\nssh: connect to host h port 22: Connection refused\r\n");
        tail.Dispose(); // the last lines before ssh exits still arrive
        // The two halves of the character join into é at the start of the next line.
        Assert.Equal("\u00e9t", Next());
        Assert.Equal("ssh: connect to host h port 22: Connection refused", Next());
        Write("after\n");
        // After Dispose, nothing more is read.
        Assert.Null(Next(300));
    }

    [Fact]
    public void SshLogClassifiesOpenSshLines()
    {
        (string Line, LogLevel Level)[] cases =
        [
            ("debug1: Connecting to 127.0.0.1 [127.0.0.1] port 2299.", LogLevel.Debug),
            ("debug3: receive packet: type 52", LogLevel.Debug),
            ("Transferred: sent 3516, received 3312 bytes, in 0.3 seconds", LogLevel.Debug),
            ("Authenticated to 127.0.0.1 ([127.0.0.1]:2299) using \"publickey\".", LogLevel.Info),
            ("Warning: Permanently added '[127.0.0.1]:2299' (ED25519) to the list of known hosts.", LogLevel.Warning),
            ("@    WARNING: REMOTE HOST IDENTIFICATION HAS CHANGED!     @", LogLevel.Warning),
            ("ssh: connect to host 127.0.0.1 port 2299: Connection refused", LogLevel.Error),
            ("ssh: Could not resolve hostname nonexistent.invalid: Name or service not known", LogLevel.Error),
            ("nobody@127.0.0.1: Permission denied (publickey,password,keyboard-interactive).", LogLevel.Error),
            ("Host key verification failed.", LogLevel.Error),
            ("kex_exchange_identification: read: Connection reset by peer", LogLevel.Error),
        ];
        // The line goes along as the assert message, so a failing case names itself.
        foreach (var (line, level) in cases) Assert.True(SshLog.Classify(line) == level, line);
        Assert.True(SshLog.IsAuthenticated(cases[3].Line));
        // Only the "Authenticated to" form counts, not a debug line reporting success.
        Assert.False(SshLog.IsAuthenticated("debug1: Authentication succeeded (publickey)."));
        // A permission-denied line is not authentication.
        Assert.False(SshLog.IsAuthenticated(cases[8].Line));
    }
}
