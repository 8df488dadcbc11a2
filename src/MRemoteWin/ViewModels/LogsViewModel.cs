using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using MRemoteWin.Core;

namespace MRemoteWin.ViewModels;

/// <summary>
/// The log pane. Normally scoped to the selected connection, where the logs belong to
/// its session; turn that off to browse everything that happened in the app. While the
/// pane is closed, a badge counts up the errors until the pane is opened.
/// </summary>
public sealed class LogsViewModel : ObservableObject
{
    private readonly LogStore _log;
    private readonly TreeViewModel _tree;
    private readonly ConnectionStore _store;
    private readonly IDialogs _dialogs;
    private readonly LogsOptions _options;
    private bool _scheduled;
    private readonly object _scheduleLock = new();
    private Guid? _lastSeen;
    private bool _stale;

    // The set lives in the window's memory, not in the user's settings: a restart counts as a fresh start.
    private HashSet<Guid> _cleared = [];
    private bool _allConnections;
    private string _search = "";
    private LogLevel _level;
    private bool _verbose;
    private int _unseenErrors;
    private bool _isPaneVisible = true;

    public LogsViewModel(LogStore log, TreeViewModel tree, ConnectionStore store, IDialogs dialogs, LogsOptions options)
    {
        _log = log;
        _tree = tree;
        _store = store;
        _dialogs = dialogs;
        _options = options;
        _level = options.Level;
        _verbose = options.Verbose;

        ClearCommand = new RelayCommand(Clear);
        ExportCommand = new RelayCommand(Export);

        _log.EntryAdded += _ => ScheduleRefresh();
        _tree.SelectionChanged += OnSelectionChanged;

        // Rebuilding here also sets _lastSeen to the log's tail, so the first refresh only appends
        // newer entries.
        Rebuild();
    }

    /// <summary>
    /// What the list holds right now. Cleared entries stay logged, for the download and
    /// for latest.log — clearing is about what you look at, not what happened.
    /// </summary>
    public LogList Visible { get; } = [];

    public RelayCommand ClearCommand { get; }

    public RelayCommand ExportCommand { get; }

    /// <summary>
    /// Folders have no logs of their own, so selecting one counts as no selection.
    /// </summary>
    private Guid? SelectedConnection => _tree.Selected is { IsFolder: false } selected ? selected.Id : null;

    /// <summary>
    /// The connection id used to filter the pane, or null for everything that is logged.
    /// </summary>
    private Guid? Scope => AllConnections ? null : SelectedConnection;

    /// <summary>
    /// "Nothing selected" and "nothing logged" look identical, so the empty pane says which one this is.
    /// </summary>
    public string EmptyText => Scope is { } ? Strings.LogsEmptyConnection : Strings.LogsEmptyAll;

    // Checkbox state, used by the context menu only. Selecting a connection puts it
    // back to false.
    public bool AllConnections
    {
        get => _allConnections;
        set
        {
            if (Set(ref _allConnections, value))
                FiltersChanged();
        }
    }

    public LogLevel Level
    {
        get => _level;
        set
        {
            if (!Set(ref _level, value))
                return;

            _options.SaveLevel(value);
            FiltersChanged();
        }
    }

    public string Search
    {
        get => _search;
        set
        {
            // Null is stored as "" so filtering and trimming never see null.
            if (Set(ref _search, value ?? ""))
                FiltersChanged();
        }
    }

    public bool Verbose
    {
        get => _verbose;
        set
        {
            if (!Set(ref _verbose, value))
                return;

            _options.SaveVerbose(value);
        }
    }

    public int UnseenErrors
    {
        get => _unseenErrors;
        private set => Set(ref _unseenErrors, value);
    }

    /// <summary>
    /// False while the window has the pane collapsed. Logging keeps going — this only
    /// decides whether the list is redrawn, which it need not do for entries nobody
    /// can see. Opening it again redraws it.
    /// </summary>
    public bool IsPaneVisible
    {
        get => _isPaneVisible;
        set
        {
            // Only opening the pane does anything; closing just stops redraws.
            if (!Set(ref _isPaneVisible, value) || !value)
                return;

            // Opening the pane is what counts as having seen the errors.
            UnseenErrors = 0;

            if (_stale)
                Rebuild();
        }
    }

    private void OnSelectionChanged()
    {
        // Selecting a connection is what tips the filter over, same as for the tree.
        _allConnections = false;
        OnPropertyChanged(nameof(AllConnections));
        OnPropertyChanged("ScopeEnabled");
        FiltersChanged();
    }

    private void FiltersChanged()
    {
        OnPropertyChanged(nameof(EmptyText));
        Rebuild();
    }

    private bool Shows(LogEntry entry) => !_cleared.Contains(entry.Id)
        && LogStore.Matches(entry, Scope, Level, Search);

    private void Rebuild()
    {
        // Marked as seen and not re-added: when the pane is opened, everything older
        // would otherwise wash back in at once.
        IReadOnlyList<LogEntry> all = _log.All;
        // With an empty log the previous marker is kept rather than reset.
        _lastSeen = all.Count > 0 ? all[^1].Id : _lastSeen;

        // Built up while the window is down; the first look makes it up to date.
        if (!IsPaneVisible)
        {
            _stale = true;
            return;
        }

        _stale = false;
        Visible.ReplaceAll(all.Where(Shows));
    }

    private void ScheduleRefresh()
    {
        // Runs on the thread the entry was logged on. The log lines themselves are one
        // bulk replace however many entries came in: with a host's shell echoing back
        // for every keystroke, a line per entry piled up and blocked the UI when the
        // pane was on.
        lock (_scheduleLock)
        {
            // At most one refresh is queued however many entries arrive before it runs.
            if (_scheduled)
                return;

            _scheduled = true;
        }

        _options.Schedule(() =>
        {
            // The flag is reset before the refresh runs, so an entry logged during the refresh
            // queues another pass rather than being missed.
            lock (_scheduleLock) { _scheduled = false; }
            Refresh();
        });
    }

    /// <summary>
    /// Brings the pane up to date with the log, without rebuilding the whole list.
    /// The log is capped, so entries fall off its front as new ones arrive. The part
    /// of the list already showing them is cut off the same way; rebuilding it would
    /// throw away scroll position and selection for nothing.
    /// </summary>
    public void Refresh()
    {
        IReadOnlyList<LogEntry> all = _log.All;

        // New entries are everything after the one at the tail of the list. If it is
        // gone, the log was trimmed past the rows still shown; start over from the front.
        int first = 0;

        if (_lastSeen is { } seen)
        {
            int index = IndexOf(all, seen);
            first = index >= 0 ? index + 1 : 0;
        }

        LogEntry[] fresh = all.Skip(first).ToArray();

        if (fresh.Length > 0)
            _lastSeen = fresh[^1].Id;

        if (!IsPaneVisible)
        {
            // _lastSeen has already moved past these entries, so each error is counted once even
            // across several hidden refreshes.
            UnseenErrors += fresh.Count(e => e.Level == LogLevel.Error);

            if (fresh.Length > 0)
                _stale = true;

            return;
        }

        // Drop the rows whose entries the log has already trimmed.
        if (all.Count > 0)
        {
            var firstDate = all[0].Date;
            var keep = new HashSet<Guid>(all.Select(e => e.Id));

            // The log trims from the front in date order, so stale rows sit at the front of the
            // list. The loop stops at the first row still in the log, which keeps scroll position
            // and selection for the rows left.
            while (Visible.Count > 0 && (Visible[0].Date < firstDate || !keep.Contains(Visible[0].Id)))
                Visible.RemoveAt(0);
        }

        foreach (LogEntry entry in fresh.Where(Shows))
            Visible.Add(entry);
    }

    private static int IndexOf(IReadOnlyList<LogEntry> all, Guid id)
    {
        // The search starts from the end because the last seen entry is normally near the tail.
        for (int i = all.Count - 1; i >= 0; i--)
        {
            if (all[i].Id == id)
                return i;
        }

        return -1;
    }

    private void Clear()
    {
        // Remembered, not deleted: the download and latest.log stay complete, only what
        // is shown goes. New entries still come in.
        _cleared = [.. _log.All.Select(e => e.Id)];
        Visible.Clear();
    }

    /// <summary>
    /// Whether a log line belongs to a connection that still exists in the tree. The
    /// list shows every log line, but host and user lines happen with nothing behind
    /// them to go to.
    /// </summary>
    public bool CanSelectConnection(LogEntry entry) =>
        entry.ConnectionId is { } id && _store.Item(id) is not null;

    public void SelectConnection(LogEntry entry)
    {
        if (CanSelectConnection(entry))
            _tree.Select(entry.ConnectionId!.Value);
    }

    /// <summary>
    /// Selects a connection and scopes the pane to it. The caller is expected to have
    /// already checked the connection still exists.
    /// </summary>
    public void ShowConnection(Guid id)
    {
        _tree.Select(id);
        AllConnections = false;
    }

    private void Export()
    {
        // A connection removed from the tree gives an empty name, and the export is then named as
        // covering everything.
        string scope = Scope is { } id ? _store.Item(id)?.Name ?? "" : "";
        // The stamp has minute resolution, so two exports in the same minute suggest the same file
        // name.
        string stamp = DateTime.Now.ToString("yyyyMMdd-HHmm", CultureInfo.InvariantCulture);

        // Characters not allowed in file names become underscores, so "a/b" becomes "a_b".
        string fileName = $"mRemoteFG-{(scope.Length > 0 ? SafeFileName(scope) : Strings.LogsExportAllName)}-{stamp}.log";

        string? path = _dialogs.PickSaveFile(Strings.LogsExportTitle, Strings.LogsExportFilter, fileName);

        if (path is null)
            return;

        // Level has to be one of the four keys in Levels.
        string filter = Levels.First(l => l.Key == Level).Value;
        string description = (scope.Length > 0 ? scope : Strings.LogScopeAll) + ", " + filter;

        if (Search.Trim().Length > 0)
            description += string.Format(Strings.LogsExportSearch, Search.Trim());

        try
        {
            // What is on screen, not the whole log: the point of the export is the
            // problem being looked at.
            File.WriteAllText(
                path,
                LogStore.ExportText(Visible, _options.Info(), description, DateTimeOffset.Now),
                new UTF8Encoding(false));

            _log.Add(LogLevel.Info, LogSource.App, string.Format(Strings.LogsExported, Path.GetFileName(path)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.Add(LogLevel.Error, LogSource.App, string.Format(Strings.LogsExportFailed, ex.Message));
        }
    }

    private static string SafeFileName(string name) =>
        string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));

    /// <summary>
    /// Debug is labelled as all levels, as the lowest level shown.
    /// </summary>
    public static IReadOnlyList<KeyValuePair<LogLevel, string>> Levels { get; } =
    [
        new(LogLevel.Error, Strings.LogLevelErrors),
        new(LogLevel.Warning, Strings.LogLevelWarnings),
        new(LogLevel.Info, Strings.LogLevelInfo),
        new(LogLevel.Debug, Strings.LogLevelAll),
    ];
}
