using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using MRemoteWin.Core;
using MRemoteWin.Ssh;
using Microsoft.Win32;

namespace MRemoteWin.Views;

/// <summary>
/// The file transfer window: an OpenSSH <c>sftp</c> child for one connection, a small
/// upload/download/resume queue and a remote file list. The window owns the child, its askpass
/// named-pipe server and the queue; they are released on close.
/// </summary>
public partial class SftpWindow : AppWindow
{
    private readonly ConnectionStore _store;
    private readonly ConnectionItem _item;
    private readonly SftpTransferQueue _queue = new();
    private readonly ObservableCollection<SftpJobView> _jobs = [];
    private readonly Func<bool> _ensureVault;

    private SftpProcess? _process;
    private AskPassServer? _askPass;
    private string _directory = "/";
    /// <summary>
    /// Set once in Closed and never cleared. Every awaited continuation checks it before touching
    /// the window.
    /// </summary>
    private bool _closed;
    private bool _connected;
    private bool _connecting;
    private bool _browsing;
    private bool _working;
    /// The connect/disconnect attempt a late callback must still belong to.
    private int _generation;

    /// <summary>
    /// Connect, listing and transfer share one child. No listing or connect starts while any of
    /// them runs.
    /// </summary>
    private bool Busy => _connecting || _browsing || _working;

    private SftpEntryView? Selected => Files.SelectedItem as SftpEntryView;

    public SftpWindow(ConnectionStore store, ConnectionItem item, Func<bool> ensureVault)
    {
        InitializeComponent();
        _store = store;
        _item = item;
        _ensureVault = ensureVault;
        Jobs.ItemsSource = _jobs;
        ConnectionName.Text = ConnectionTrust.PromptText(item.Name, 300);

        Loaded += async (_, _) => await Connect();
        store.VaultLocked += OnVaultLocked;
        Closing += (_, e) =>
        {
            // A live transfer is never killed silently: ask before closing.
            if (!_working && !_queue.Jobs.Any(j => j.State == SftpJobState.Queued)) return;
            // Button 0 cancels the transfers and closes. Any other answer keeps the window open.
            if (PromptDialog.Show(this, Strings.SftpCloseQuestion, "",
                    [Strings.SftpCloseCancel, Strings.Cancel], PromptInput.None, "", null,
                    PromptIcon.Warning).Button != 0)
                e.Cancel = true;
        };
        Closed += (_, _) =>
        {
            _closed = true;
            // Bumping the generation makes every pending callback of the current attempt drop its
            // result.
            _generation++;
            store.VaultLocked -= OnVaultLocked;
            foreach (var job in _queue.Jobs) _queue.Cancel(job.Id);
            _process?.Dispose();
            StopAskPass();
        };
        UpdateControls();
    }

    private void UpdateControls()
    {
        if (_closed) return;
        QueueEmpty.Visibility = _jobs.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        FilesEmpty.Visibility = Files.Items.Count == 0 && !Busy
            ? Visibility.Visible : Visibility.Collapsed;
        FilesEmpty.Text = _connected ? Strings.SftpEmptyFolder : Strings.SftpConnectToList;
        ConnectButton.IsEnabled = !Busy && !_connected;
        CancelConnectButton.Visibility = _connecting ? Visibility.Visible : Visibility.Collapsed;
        RefreshButton.IsEnabled = UpButton.IsEnabled = GoButton.IsEnabled
            = RemotePath.IsEnabled = _connected && !Busy;
        // Upload and download stay on during a transfer, because new jobs only join the queue.
        UploadButton.IsEnabled = _connected && !_browsing && !_connecting;
        DownloadButton.IsEnabled = _connected && !_browsing && Selected is { Entry.IsFile: true };
        OpenFolderButton.IsEnabled = _connected && !Busy && Selected is { Entry.IsDirectory: true };
        ResumeButton.IsEnabled = _connected && !Busy
            && _queue.Jobs.Any(j => j.State == SftpJobState.Queued);
    }

    /// <summary>
    /// The server is taken out of the field first, so a second call cannot dispose the same server
    /// again.
    /// </summary>
    private async void StopAskPass()
    {
        var server = _askPass;
        _askPass = null;
        if (server != null) await server.DisposeAsync();
    }

    private void OnVaultLocked()
    {
        // Only an attempt still in its handshake is stopped. A connection already up is left
        // running.
        if (_connecting) CancelConnection();
    }

    private void CancelConnection()
    {
        // The running Connect sees a newer generation when its handshake returns and discards the
        // result.
        _generation++;
        _process?.Dispose();
        StopAskPass();
        _connecting = _connected = false;
        Status.Text = Strings.SftpCancelled;
        UpdateControls();
    }

    /// <summary>Open the transport, authenticate and take over one connection's list.</summary>
    private async Task Connect()
    {
        if (_closed || Busy) return;
        // A false answer aborts before anything of the previous connection is torn down.
        if (!_ensureVault()) return;
        _process?.Dispose();
        StopAskPass();
        _connected = false;
        var attempt = ++_generation;

        var user = _store.Credentials(_item.Id).Username;
        if (user.Length == 0)
        {
            var name = PromptDialog.Show(this, Strings.SftpUsername, Strings.LabelUser,
                [Strings.Connect, Strings.Cancel], PromptInput.Text, "", null, PromptIcon.None);
            if (name.Button != 0) return;
            user = name.Input;
        }

        // The name must pass as a safe token before it reaches the command line. A null from
        // Arguments means the connection cannot be launched.
        if (!SshLaunch.IsSafeToken(user) || SftpLaunch.Arguments(_item, user) is not { } args)
        {
            Status.Text = Strings.SftpBadArguments;
            return;
        }

        _connecting = true;
        Status.Text = Strings.SftpConnecting;
        UpdateControls();
        try
        {
            var exe = Path.Combine(AppContext.BaseDirectory, "ssh", "ssh.exe");
            var askPass = Path.Combine(AppContext.BaseDirectory, "mrm-askpass.exe");
            // Thrown as IOException, so the catch below reports it like any other launch failure.
            if (!File.Exists(exe) || !File.Exists(askPass)) throw new IOException(Strings.SshMissing);

            // ssh reports an identity file it cannot read through no error at all, so check it.
            if (_item.Ssh.IdentityFile.Length > 0)
            {
                var identity = _item.Ssh.IdentityFile;
                // A leading ~ with either slash becomes the user profile. For example, "~/.ssh/id"
                // becomes the profile folder combined with ".ssh/id".
                if (identity.StartsWith("~/", StringComparison.Ordinal) || identity.StartsWith(@"~\", StringComparison.Ordinal))
                    identity = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                        identity[2..]);
                // Opened and closed at once. A missing or unreadable file throws here and is
                // reported through the catch below.
                using var key = File.OpenRead(identity);
            }

            var responder = AskPassResponder.ForConnection(_item.Ssh, PasswordIfTrusted,
                question => Task.FromResult(
                    AskPassDialog.Ask(this, _item.Name, question with { IsSecret = true })),
                // The child's own password question, mentioning its real user@host.
                $"{user}@{_item.Host}'s password:");
            var server = new AskPassServer(prompt => Dispatcher.InvokeAsync(
                    () => !_closed && _connecting && _generation == attempt
                        ? responder.AnswerAsync(prompt)
                        : Task.FromResult<string?>(null))
                .Task.Unwrap());
            _askPass = server;

            var environment = Environment.GetEnvironmentVariables().Cast<System.Collections.DictionaryEntry>()
                .ToDictionary(e => (string)e.Key, e => (string?)e.Value ?? "", StringComparer.OrdinalIgnoreCase);
            var process = new SftpProcess(exe, args,
                SshLaunch.BuildEnvironment(environment, askPass, server.PipeName));
            _process = process;

            // The handshake and the root listing both block, so they run off the UI thread.
            var (directory, entries) = await Task.Run(() =>
            {
                process.Client.Initialize();
                process.Authenticated();
                var path = process.Client.CanonicalPath(".");
                return (path, process.Client.List(path));
            });
            // The askpass server only serves the handshake, so it is closed as soon as
            // authentication is done.
            await server.DisposeAsync();
            // The field is cleared only if a newer attempt has not already put its own server
            // there.
            if (ReferenceEquals(_askPass, server)) _askPass = null;
            if (_closed || attempt != _generation)
            {
                // The stale attempt's own child is disposed here, because _process may already
                // belong to a newer attempt.
                process.Dispose();
                return;
            }
            _connecting = false;
            _connected = true;
            RemotePath.Text = directory;
            _directory = directory;
            Files.ItemsSource = entries.Select(e => new SftpEntryView(e)).ToList();
            Status.Text = Strings.SftpReady;
            // A reconnect can pick up where the previous connection's queue stood.
            _queue.Resume();
            UpdateControls();
            StartQueue();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or System.ComponentModel.Win32Exception or ObjectDisposedException
            or OperationCanceledException or ArgumentException)
        {
            // A stale failure changes nothing, since the newer attempt owns the state.
            if (_closed || attempt != _generation) return;
            _process?.Dispose();
            _connecting = _connected = false;
            StopAskPass();
            // The status points to the log for why: ssh's last words, kept by SftpProcess.
            Logging.AppLog.Store.Add(LogLevel.Error, LogSource.Connection, ex.Message, _item.Id, _item.Name);
            Status.Text = Strings.SftpConnectFailed;
            UpdateControls();
        }

        // The stored password is offered only while the vault is unlocked. Otherwise the answer is
        // null.
        string? PasswordIfTrusted() => _store.VaultUnlocked
            ? _store.Credentials(_item.Id).Password : null;
    }

    private async Task Browse(string path)
    {
        if (!_connected || Busy || _process is not { } process) return;
        _browsing = true;
        // A listing only compares the generation; only connect and cancel move it.
        var attempt = _generation;
        UpdateControls();
        try
        {
            var (directory, entries) = await Task.Run(() =>
            {
                var resolved = process.Client.CanonicalPath(path);
                return (resolved, process.Client.List(resolved));
            });
            if (_closed || attempt != _generation) return;
            RemotePath.Text = directory;
            _directory = directory;
            Files.ItemsSource = entries.Select(e => new SftpEntryView(e)).ToList();
            Status.Text = Strings.SftpReady;
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or OperationCanceledException)
        {
            if (_closed || attempt != _generation) return;
            // A failed listing treats the transport as unusable and drops the connection.
            _connected = false;
            process.Dispose();
            Status.Text = ex.Message;
        }
        finally
        {
            if (!_closed && attempt == _generation) { _browsing = false; UpdateControls(); }
        }
    }

    private void RefreshJobs()
    {
        if (_closed) return;
        var jobs = _queue.Jobs;
        var live = jobs.Select(j => j.Id).ToHashSet();
        // Walked backwards, so a removal does not shift indices still to be visited.
        for (var i = _jobs.Count - 1; i >= 0; i--) if (!live.Contains(_jobs[i].Id)) _jobs.RemoveAt(i);
        var views = _jobs.ToDictionary(j => j.Id);
        foreach (var job in jobs)
        {
            // Existing rows are updated in place rather than replaced, so the list keeps its rows.
            if (views.GetValueOrDefault(job.Id) is { } view) view.Update(job);
            else _jobs.Add(new SftpJobView(job));
        }
        UpdateControls();
    }

    /// Asking on the worker thread must reach the UI, and a close must not leave it waiting.
    private bool ConfirmOverwrite(SftpJob job) => !_closed && PromptDialog.Show(this,
        Strings.SftpOverwriteTitle,
        ConnectionTrust.PromptText(job.Direction == SftpDirection.Upload ? job.Remote : job.Local, 1000),
        [Strings.SftpOverwrite, Strings.Cancel], PromptInput.None, "", null, PromptIcon.Warning).Button == 0;

    private async void StartQueue()
    {
        if (!_connected || Busy || _process is not { } process) return;
        // Nothing starts while the queue is paused or holds no queued job. _working makes Busy
        // true, so only one transfer runs at a time.
        if (!_queue.Jobs.Any(j => j.State == SftpJobState.Queued) || _queue.Paused) return;
        _working = true;
        var attempt = _generation;
        UpdateControls();
        try
        {
            await Task.Run(async () =>
            {
                // The worker races its own Cancel/Dispose when the window closes mid-transfer:
                // it may still be querying the remote size after Dispose killed the child, and
                // any of those ObjectDisposed/OperationCanceled throws must end as a no-op, not
                // an unobserved crash.
                if (!_queue.Start(out var job)) return;
                // Not awaited; it only shows the job as Running.
                _ = Dispatcher.InvokeAsync(RefreshJobs);
                try
                {
                    // An existing file is the remote's or local's to keep. Confirmed here, on
                    // the worker, while the job is still Running and cancellable; the check and
                    // the confirmation happen up front so a cancel during the wait still wins.
                    var overwrite = job.Direction == SftpDirection.Upload
                        ? process.Client.RemoteType(job.Remote) != SftpFileType.Missing
                        : File.Exists(job.Local);
                    if (overwrite && !await Dispatcher.InvokeAsync(() => ConfirmOverwrite(job)))
                    {
                        // No transfer ran to report its end: Fail settles the cancel as Cancelled now.
                        _queue.Cancel(job.Id);
                        _queue.Fail(job.Id, Strings.SftpCancelled);
                        return;
                    }
                    // Starting at MinValue makes the first progress callback always refresh the
                    // list.
                    var last = DateTime.MinValue;
                    if (job.Direction == SftpDirection.Upload)
                        process.Client.Upload(job.Local, job.Remote, overwrite, (done, total) =>
                        {
                            _queue.Progress(job.Id, done, total);
                            // Throttled so a large file does not flood the dispatcher.
                            if ((DateTime.UtcNow - last).TotalMilliseconds < 100) return;
                            last = DateTime.UtcNow;
                            _ = Dispatcher.InvokeAsync(RefreshJobs);
                        });
                    else
                        process.Client.Download(job.Remote, job.Local, overwrite, (done, total) =>
                        {
                            _queue.Progress(job.Id, done, total);
                            if ((DateTime.UtcNow - last).TotalMilliseconds < 100) return;
                            last = DateTime.UtcNow;
                            _ = Dispatcher.InvokeAsync(RefreshJobs);
                        });
                }
                catch (IOException ex) { _queue.Fail(job.Id, ex.Message); }
                catch (UnauthorizedAccessException ex) { _queue.Fail(job.Id, ex.Message); }
                catch (ObjectDisposedException ex)
                {
                    // The job is marked failed before the UI hears of it, so the refresh after the
                    // run shows the failure.
                    _queue.Fail(job.Id, ex.Message);
                    // The transport itself is gone; the listing must not issue more commands.
                    await Dispatcher.InvokeAsync(() =>
                    {
                        if (!_closed && attempt == _generation)
                        {
                            _connected = false;
                            Status.Text = ex.Message;
                        }
                    });
                }
            });
        }
        catch (Exception ex) when ((ex is OperationCanceledException or InvalidOperationException)
            && (_closed || Dispatcher.HasShutdownStarted))
        {
            // The window closed while the dispatcher was still wired up to it: the close
            // already disposed the child and cancelled the jobs, so there is nothing left to
            // redisplay and nothing to corrupt. Swallowed rather than left to exit the process.
            return;
        }
        // A stale run leaves _working as it is, because a newer attempt owns the flags.
        if (_closed || attempt != _generation) return;
        _working = false;
        RefreshJobs();
        // A transfer that ended the connection (a disposed transport or a cancel) leaves its child
        // to be disposed here.
        if (!_connected) process.Dispose();
        // One transfer at a time; the next one starts once this one has settled.
        if (_connected && !_queue.Paused)
        {
            // When the queue has run dry, the folder is listed again so the transferred files show
            // up.
            if (_queue.Jobs.Any(j => j.State == SftpJobState.Queued)) StartQueue();
            else await Browse(_directory);
        }
        else if (_queue.Paused && _connected) Status.Text = Strings.SftpPaused;
    }

    private void Enqueue(SftpDirection direction, string local, string remote)
    {
        // A null result means the queue is full. The refresh and start still run for the jobs
        // already queued.
        if (_queue.Enqueue(direction, local, remote) is null) Status.Text = Strings.SftpQueueFull;
        RefreshJobs();
        StartQueue();
    }

    // ---- notifications ----

    private async void OnConnect(object sender, RoutedEventArgs e) => await Connect();
    private void OnCancelConnect(object sender, RoutedEventArgs e) => CancelConnection();
    private async void OnGo(object sender, RoutedEventArgs e) => await Browse(RemotePath.Text);
    private async void OnRefresh(object sender, RoutedEventArgs e) => await Browse(_directory);

    private async void OnUp(object sender, RoutedEventArgs e)
    {
        // Example: "/home/user/" trims to "/home/user", where the last slash at 5 gives "/home".
        // "/home" and "/" both give "/".
        var trimmed = _directory.TrimEnd('/');
        var slash = trimmed.LastIndexOf('/');
        await Browse(slash <= 0 ? "/" : trimmed[..slash]);
    }

    private async void OnOpenFolder(object sender, RoutedEventArgs e)
    {
        if (Selected?.Entry is { IsDirectory: true } entry)
            await Browse(SftpClient.Child(entry.Name, _directory));
    }

    /// <summary>
    /// A double click on a file selects no folder, so it does nothing.
    /// </summary>
    private void OnFileDoubleClick(object sender, MouseButtonEventArgs e) => OnOpenFolder(sender, e);
    private void OnSelection(object sender, SelectionChangedEventArgs e) => UpdateControls();

    private async void OnPathKey(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) { await Browse(RemotePath.Text); e.Handled = true; }
    }

    private void OnResume(object sender, RoutedEventArgs e)
    {
        _queue.Resume();
        StartQueue();
    }

    /// Remove what has finished.
    private void OnClear(object sender, RoutedEventArgs e)
    {
        _queue.ClearFinished();
        // A Resume that hit a failure leaves the queue paused for the remaining (Queued)
        // jobs; once they are cleared there is nothing left to hold back.
        if (_queue.Jobs.Count == 0)
        {
            _queue.Resume();
            if (_connected) Status.Text = Strings.SftpReady;
        }
        RefreshJobs();
    }

    private void OnCancelJob(object sender, RoutedEventArgs e)
    {
        // The row's cancel button carries its job id in Tag.
        if (sender is not Button { Tag: Guid id }) return;
        if (_queue.Cancel(id))
        {
            // An in-flight cancel aborts the child's transfer.
            _process?.Client.CancelTransfer();
            // After a cancel the connection does not go on running commands, so it is dropped.
            _connected = false;
        }
        RefreshJobs();
    }

    private void OnUpload(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Multiselect = true, CheckFileExists = true };
        if (dialog.ShowDialog(this) != true) return;
        foreach (var path in dialog.FileNames)
        {
            try
            {
                // The remote name is the local file name in the current folder. A failure for one
                // file still lets the rest be queued.
                Enqueue(SftpDirection.Upload, path, SftpClient.Child(Path.GetFileName(path), _directory));
            }
            catch (IOException ex) { Status.Text = ex.Message; }
        }
    }

    private void OnDownload(object sender, RoutedEventArgs e)
    {
        if (Selected?.Entry is not { IsFile: true } entry) return;
        var dialog = new OpenFolderDialog();
        if (dialog.ShowDialog(this) != true) return;
        // A remote name that would need changing to be valid locally is refused rather than
        // renamed.
        if (SftpClient.SuggestedLocalName(entry.Name) != entry.Name)
        {
            Status.Text = Strings.SftpLocalName;
            return;
        }
        try
        {
            Enqueue(SftpDirection.Download, Path.Combine(dialog.FolderName, entry.Name),
                SftpClient.Child(entry.Name, _directory));
        }
        catch (IOException ex) { Status.Text = ex.Message; }
    }
}
