/*
 * Runs a bundled ssh.exe inside a pseudoconsole and shows its output in a TerminalView. Connect
 * waits for the terminal's Ready event, after which Start either launches ssh or first reads a
 * username typed into the terminal. Launch checks the connection and key file, creates a temporary
 * log file for ssh, starts an askpass server whose pipe name goes into ssh's environment, and then
 * starts the console. A background loop decodes output onto the UI thread, a LogTail reads ssh's
 * log to detect authentication, and WatchExit turns the exit code into a session state. Cleanup
 * releases the console, tail, askpass server and log file, and it may run more than once.
 */
using MRemoteWin.Core;
using MRemoteWin.Logging;
using MRemoteWin.Terminal;
using MRemoteWin.Views;
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Windows;

namespace MRemoteWin.Ssh;

/// A real ssh.exe behind a pseudoconsole.
internal sealed class SshSessionView : ISessionView
{
    private readonly Session _session;
    private readonly TerminalView _terminal = new();
    /// Survives bytes split inside a UTF-8 sequence, which the pipe read can deliver.
    private readonly Decoder _decoder = Encoding.UTF8.GetDecoder();

    /// <summary>
    /// Null before Launch succeeds and after Cleanup; OnInput drops keystrokes while it is null.
    /// </summary>
    private PseudoConsole? _console;
    private AskPassServer? _askPass;
    private LogTail? _tail;
    private string? _logFile;
    /// <summary>
    /// Non-null only while the username prompt is active, and OnInput routes every keystroke here
    /// instead of to ssh.
    /// </summary>
    private StringBuilder? _login;
    /// <summary>
    /// The last terminal size, recorded even before launch so the console starts at the right
    /// dimensions.
    /// </summary>
    private (int Cols, int Rows) _size;
    /// <summary>
    /// Written from OnLogLine, which posts its UI work through the dispatcher, and read by
    /// WatchExit on the UI thread.
    /// </summary>
    private volatile bool _authenticated;
    private bool _started, _disposed;

    public FrameworkElement Element => _terminal;

    public SshSessionView(Session session)
    {
        _session = session;
        _terminal.Input += OnInput;
        _terminal.Resized += (cols, rows) =>
        {
            _size = (cols, rows);
            _console?.Resize((short)cols, (short)rows);
        };
        // A terminal failure is a failed connection, not a blank pane forever.
        _terminal.Failed += message => _session.Fail(message);
    }

    /// <summary>
    /// Start guards with _started, so a second Ready event does not launch ssh twice.
    /// </summary>
    public void Connect() => _terminal.Ready += Start;

    private void Start(int cols, int rows)
    {
        if (_started || _disposed) return;
        _started = true;
        _size = (cols, rows);

        // With no login saved we ask for one first, on the terminal itself.
        if (_session.Credentials.Username.Length == 0)
        {
            _login = new StringBuilder();
            _terminal.Write(Strings.SshLoginAs);
            _terminal.FocusTerminal();
            return;
        }
        Launch(_session.Credentials.Username);
    }

    /// <summary>
    /// A small line editor: Enter submits, Ctrl+C abandons, Backspace or DEL removes the last
    /// character, and other control characters are dropped.
    /// </summary>
    private void OnLoginInput(StringBuilder login, string data)
    {
        // Arrow keys and the like arrive as escape sequences and are ignored.
        if (data.StartsWith('\x1b')) return;

        foreach (var c in data)
        {
            if (c == '\r')
            {
                var name = login.ToString();
                // An empty name, or one that IsSafeToken rejects, clears the buffer and prints the
                // prompt again without launching.
                if (name.Length == 0 || !SshLaunch.IsSafeToken(name))
                {
                    login.Clear();
                    _terminal.Write("\r\n" + Strings.SshLoginAs);
                    return;
                }

                _login = null;
                _terminal.Write("\r\n");
                Launch(name);
                return;
            }
            else if (c == 3) // ctrl-c
            {
                _login = null;
                _terminal.Write("^C\r\n");
                // The state change is queued on the dispatcher, so it runs after the current input
                // handling returns.
                _terminal.Dispatcher.InvokeAsync(() => _session.SetState(SessionState.Disconnected()));
                return;
            }
            else if (c is '\b' or '\x7f')
            {
                // "\b \b" moves back, blanks the cell, and moves back again, so the erased
                // character also disappears on screen.
                if (login.Length > 0) { login.Length--; _terminal.Write("\b \b"); }
            }
            else if (!char.IsControl(c))
            {
                login.Append(c);
                _terminal.Write(c.ToString());
            }
        }
    }

    private void Launch(string username)
    {
        if (ConnectionValidation.Error(_session.Connection) is { } invalid)
        {
            _session.Fail(invalid);
            return;
        }

        if (_session.Connection.Ssh.IdentityFile is { Length: > 0 } key)
        {
            // A leading "~/" or "~\" expands to the user profile; for example "~/.ssh/id" becomes
            // the profile folder combined with ".ssh/id".
            var path = key.Length >= 2 && key[0] == '~' && (key[1] == '/' || key[1] == '\\')
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), key[2..]) : key;
            // A key that cannot be read fails the connection with a message naming the cause.
            try { using var _ = File.OpenRead(path); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            { _session.Fail(Strings.SshKeyUnreadable); return; }
        }

        var (cols, rows) = _size;
        var sshPath = Path.Combine(AppContext.BaseDirectory, "ssh", "ssh.exe");
        var askPassPath = Path.Combine(AppContext.BaseDirectory, "mrm-askpass.exe");
        if (!File.Exists(sshPath) || !File.Exists(askPassPath))
        { _session.Fail(Strings.SshMissing); return; }

        // A new GUID gives each launch its own log file, and the file is created empty before ssh
        // starts so LogTail can follow it.
        _logFile = Path.Combine(Path.GetTempPath(), $"mrm-ssh-{Guid.NewGuid():N}.log");
        File.WriteAllText(_logFile, "");
        var launch = SshLaunch.Create(_session.Connection, username, _logFile, AppLog.Verbose);
        if (launch is null)
        { Cleanup(); _session.Fail(Strings.SshBadHost); return; }

        // The stored password is read through a delegate when a question arrives, and AskUser is
        // the fallback for prompts it cannot answer.
        var askPass = AskPassResponder.ForConnection(
            _session.Connection.Ssh,
            () => _session.Credentials.Password,
            AskUser,
            $"{username}@{_session.Connection.Host}'s password:");
        _askPass = new AskPassServer(askPass.AnswerAsync);

        // Keys are compared case-insensitively, as Windows treats environment names, and null
        // values become empty strings.
        var environment = SshLaunch.BuildEnvironment(
            Environment.GetEnvironmentVariables().Cast<DictionaryEntry>()
                .ToDictionary(e => (string)e.Key, e => (string?)e.Value ?? "", StringComparer.OrdinalIgnoreCase),
            askPassPath, _askPass.PipeName);

        try
        {
            _console = PseudoConsole.Start(SshLaunch.CommandLine(sshPath, launch.Arguments),
                SshLaunch.EnvironmentBlock(environment), (short)cols, (short)rows);
        }
        catch (Win32Exception e)
        {
            Cleanup();
            _session.Fail(string.Format(Strings.SshStartFailed, e.Message));
            return;
        }

        _tail = new LogTail(_logFile, OnLogLine);
        // The reader and the exit watcher keep this console even after _console is replaced or
        // cleared.
        var console = _console;
        Task.Run(() => ReadOutput(console));
        WatchExit(console);
        _terminal.FocusTerminal();
    }

    /// The dialog must run on the UI thread, so the answer comes back through the dispatcher.
    private Task<string?> AskUser(AskPassQuestion question) =>
        _terminal.Dispatcher.InvokeAsync(
            () => AskPassDialog.Ask(Window.GetWindow(_terminal), _session.Title, question)).Task;

    private void ReadOutput(PseudoConsole console)
    {
        // The character buffer is twice the byte buffer, more than one 8192-byte read can decode
        // to.
        var raw = new byte[8192];
        var chars = new char[16_384];
        try
        {
            int n;
            while ((n = console.Output.Read(raw, 0, raw.Length)) > 0)
            {
                // The shared decoder carries an unfinished UTF-8 sequence over to the next read
                // rather than emitting a replacement character.
                var decoded = new string(chars, 0, _decoder.GetChars(raw, 0, n, chars, 0));
                _terminal.Dispatcher.InvokeAsync(() => _terminal.Write(decoded));
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException) { }
    }

    private void OnInput(string data)
    {
        // While the username prompt is active nothing reaches ssh; the typed line launches it.
        if (_login is { } login) { OnLoginInput(login, data); return; }
        if (_console is null) return;
        try
        {
            // The console receives UTF-8 bytes, and Flush pushes each keystroke through at once.
            var bytes = Encoding.UTF8.GetBytes(data);
            _console.Input.Write(bytes, 0, bytes.Length);
            _console.Input.Flush();
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException) { }
    }

    private void OnLogLine(string line)
    {
        if (line.Length == 0) return;
        var level = SshLog.Classify(line);
        // Once a line shows authentication, the session is marked Connected on the UI thread
        // unless the view has been disposed or the console is gone.
        if (SshLog.IsAuthenticated(line))
        {
            _authenticated = true;
            _terminal.Dispatcher.InvokeAsync(() =>
            { if (!_disposed && _console is not null) _session.SetState(SessionState.Connected); });
        }

        AppLog.Store.Add(level, LogSource.Connection, line, _session.Connection.Id, _session.Connection.Name);
        // Debug lines go only to the application log; other levels are also echoed into the
        // terminal.
        if (level == LogLevel.Debug) return; // the log keeps the detail; the screen stays readable
        _terminal.Dispatcher.InvokeAsync(() => _terminal.Write($"\r\n{line}\r\n"));
    }

    private async Task WatchExit(PseudoConsole console)
    {
        var code = await console.Exited;
        await _terminal.Dispatcher.InvokeAsync(() =>
        {
            // A reconnect replaces the console; the old one exiting must not tear down the new.
            if (_disposed || console != _console) return;
            Cleanup();

            // Exit code 255 before authentication is reported as a failed connection with its
            // code, rather than a quiet end.
            if (code == 255 && !_authenticated)
            {
                _session.SetState(SessionState.Disconnected(string.Format(Strings.SshExitFailure, code)));
                return;
            }

            // 0 and 255 end the session quietly; any other code is shown as the reason.
            if (code is 0 or 255)
                _session.SetState(SessionState.Disconnected());
            else
            {
                // For example, exit code 1 shows "[reason]" in the terminal and closes the session
                // with the same reason.
                var reason = string.Format(Strings.SshRemoteExit, code);
                _terminal.Write($"\r\n[{reason}]\r\n");
                _session.SetState(SessionState.Closed(reason));
            }
        });
    }

    private void Cleanup()
    {
        _tail?.Dispose();
        _tail = null;
        _console?.Dispose();
        _console = null;
        // The asynchronous disposal is started and not awaited, so Cleanup finishes without
        // waiting for the askpass server to stop.
        _askPass?.DisposeAsync().AsTask();
        _askPass = null;
        // ssh may still hold the file open, so a failed delete is ignored.
        if (_logFile is not null)
        {
            // Only IOException is ignored; the field is cleared either way, so the file is not
            // tried again.
            try { File.Delete(_logFile); } catch (IOException) { }
            _logFile = null;
        }
    }

    public void FocusSession() => _terminal.FocusTerminal();

    public void Dispose()
    {
        // The flag also stops Start, WatchExit and the Connected update from acting after
        // disposal.
        if (_disposed) return;
        _disposed = true;
        Cleanup();
        _terminal.Dispose();
    }
}
