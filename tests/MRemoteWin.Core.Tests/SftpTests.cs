/*
 * Runs SftpClient against a real OpenSSH sftp-server child process. Local temporary folders stand
 * in for the remote side, since the server sees the same file system. Each test gets its own child
 * and folder: the constructor calls Initialize and then Authenticated before any request, and
 * Dispose ends the child. The name helpers and SftpTransferQueue are covered too, and they need no
 * process.
 */
using MRemoteWin.Core;

namespace MRemoteWin.Core.Tests;

public class SftpTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("mrm-sftp-").FullName;
    private readonly SftpProcess _process;

    public SftpTests()
    {
        _process = new SftpProcess("/usr/lib/openssh/sftp-server", [], SshTests.CurrentEnvironment());
        _process.Client.Initialize();
        _process.Authenticated();
    }

    public void Dispose()
    {
        _process.Dispose();
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Writes size random bytes, so a copy that garbles content fails the comparisons. The name may
    /// include an existing subfolder.
    /// </summary>
    private string Local(string name, int size = 0)
    {
        var path = Path.Combine(_dir, name);
        var bytes = new byte[size];
        Random.Shared.NextBytes(bytes);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    [Fact]
    public void ListsUploadsAndDownloads()
    {
        var client = _process.Client;
        var remote = Directory.CreateDirectory(Path.Combine(_dir, "remote")).FullName;
        Directory.CreateDirectory(Path.Combine(remote, "sub"));
        Local("remote/a.txt", 5);
        // CanonicalPath resolves sub/.. to the folder itself.
        Assert.Equal(remote, client.CanonicalPath(remote + "/sub/.."));
        // Files report their size; the folder entry carries none.
        Assert.Equal([new SftpEntry("sub", SftpFileType.Directory, null), new SftpEntry("a.txt", SftpFileType.File, 5)], client.List(remote));

        var source = Local("big.bin", 200_000);
        // Child accepts the trailing slash on the folder.
        var target = SftpClient.Child("big.bin", remote + "/");
        var reports = new List<(long Done, long Total)>();
        client.Upload(source, target, false, (d, t) => reports.Add((d, t)));
        Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(target));
        Assert.Equal((200_000L, 200_000L), reports[^1]);
        // More than two reports, with each but the last short of the total, shows the 200 000
        // bytes went across in several pieces.
        Assert.True(reports.Count > 2 && reports.SkipLast(1).All(r => r.Done < r.Total));
        Assert.Equal(SftpFileType.File, client.RemoteType(target));

        // An existing file is kept unless overwriting was asked for.
        var other = Local("other.bin", 10);
        Assert.Throws<IOException>(() => client.Upload(other, target, false, (_, _) => { }));
        Assert.Equal(200_000, new FileInfo(target).Length);
        client.Upload(other, target, true, (_, _) => { });
        Assert.Equal(File.ReadAllBytes(other), File.ReadAllBytes(target));

        var back = Path.Combine(_dir, "back.bin");
        reports.Clear();
        client.Download(target, back, false, (d, t) => reports.Add((d, t)));
        Assert.Equal(File.ReadAllBytes(other), File.ReadAllBytes(back));
        Assert.Equal((10L, 10L), reports[^1]);
        // back.bin exists now, so a download without overwrite is refused.
        Assert.Throws<IOException>(() => client.Download(target, back, false, (_, _) => { }));

        // A missing path.
        var missing = remote + "/nope";
        Assert.Equal(SftpFileType.Missing, client.RemoteType(missing));
        Assert.Throws<FileNotFoundException>(() => client.List(missing));
        Assert.Throws<FileNotFoundException>(() => client.Download(missing, Path.Combine(_dir, "x"), false, (_, _) => { }));
        // A failed download leaves no local file behind.
        Assert.False(File.Exists(Path.Combine(_dir, "x")));
        Assert.Equal(remote, client.CanonicalPath(remote)); // still usable after the errors
    }

    [Fact]
    public void CancelStopsATransferMidway()
    {
        var source = Local("big.bin", 4_000_000);
        var target = Path.Combine(_dir, "up.bin");
        using var started = new ManualResetEventSlim();
        using var cancelled = new ManualResetEventSlim();
        // The progress callback holds the upload thread until the cancel has been requested, so
        // the cancel lands mid-transfer.
        var upload = Task.Run(() => _process.Client.Upload(source, target, false, (_, _) =>
        {
            started.Set();
            cancelled.Wait();
        }));
        started.Wait();
        _process.Client.CancelTransfer();
        cancelled.Set();
        // A cancelled upload surfaces as IOException and removes the partial remote file.
        Assert.Throws<IOException>(() => upload.GetAwaiter().GetResult());
        Assert.Equal(SftpFileType.Missing, _process.Client.RemoteType(target));

        // The child gone, calls fail as IOException or ObjectDisposedException, as the window expects.
        _process.Dispose();
        var e = Assert.ThrowsAny<Exception>(() => _process.Client.List(_dir));
        Assert.True(e is IOException or ObjectDisposedException, e.ToString());
    }

    [Fact]
    public void NamesStayInsideTheirFolder()
    {
        Assert.Equal("/a.txt", SftpClient.Child("a.txt", "/"));
        Assert.Equal("/home/u/a", SftpClient.Child("a", "/home/u"));
        // Each of these would leave the folder or name no entry in it.
        foreach (var bad in new[] { "..", ".", "", "../etc", "a/b" })
            Assert.Throws<IOException>(() => SftpClient.Child(bad, "/home/u"));
        // Characters Windows forbids become underscores, a reserved device name gets a leading
        // underscore, and trailing dots and spaces are trimmed. COM10 is not reserved, so it
        // stays.
        Assert.Equal("a_b_.txt", SftpClient.SuggestedLocalName("a:b?.txt"));
        Assert.Equal("_con.txt", SftpClient.SuggestedLocalName("con.txt"));
        Assert.Equal("x", SftpClient.SuggestedLocalName("x. "));
        Assert.Equal("COM10", SftpClient.SuggestedLocalName("COM10"));
    }

    [Fact]
    public void QueueRunsInOrderPausesOnFailureAndResumes()
    {
        var queue = new SftpTransferQueue();
        var a = queue.Enqueue(SftpDirection.Upload, "a", "/a")!;
        var b = queue.Enqueue(SftpDirection.Download, "b", "/b")!;
        var c = queue.Enqueue(SftpDirection.Upload, "c", "/c")!;

        // Start hands out the first queued job. It hands out b only after a's progress reached its
        // total, which marks a Completed.
        Assert.True(queue.Start(out var first));
        Assert.Equal(a.Id, first.Id);
        queue.Progress(a.Id, 5, 10);
        queue.Progress(a.Id, 10, 10);
        Assert.True(queue.Start(out var second));
        Assert.Equal(b.Id, second.Id);
        queue.Fail(b.Id, "disk full");
        // A failure pauses the queue, so later jobs wait until Resume.
        Assert.True(queue.Paused);
        Assert.False(queue.Start(out _));
        Assert.Equal([SftpJobState.Completed, SftpJobState.Failed, SftpJobState.Queued], queue.Jobs.Select(j => j.State));
        Assert.Equal("disk full", queue.Jobs[1].Error);

        queue.Resume();
        Assert.True(queue.Start(out var third));
        Assert.Equal(c.Id, third.Id);
        // A running job being cancelled asks for its transfer to stop; its failure then ends it cancelled, without a pause.
        Assert.True(queue.Cancel(c.Id));
        queue.Fail(c.Id, "cancelled");
        Assert.Equal(SftpJobState.Cancelled, queue.Jobs[2].State);
        Assert.False(queue.Paused);
        queue.ClearFinished();
        Assert.Empty(queue.Jobs);

        // The cap counts jobs not yet finished; a queued one cancels at once.
        for (var i = 0; i < SftpTransferQueue.Capacity; i++) Assert.NotNull(queue.Enqueue(SftpDirection.Upload, "f", "/f"));
        Assert.Null(queue.Enqueue(SftpDirection.Upload, "g", "/g"));
        // Cancel returns false for a queued job, which is cancelled outright rather than asked to
        // stop; the running c gave true.
        Assert.False(queue.Cancel(queue.Jobs[0].Id));
        Assert.NotNull(queue.Enqueue(SftpDirection.Upload, "g", "/g"));
    }
}
