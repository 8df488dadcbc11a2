using MRemoteWin.Core;

namespace MRemoteWin.ViewModels;

/// <summary>
/// The logging options as the Logs window's icon menu shows and changes them.
/// Schedule decides where each change runs.
/// </summary>
public sealed record LogsOptions(
    Action<Action> Schedule,
    LogLevel Level,
    bool Verbose,
    Action<LogLevel> SaveLevel,
    Action<bool> SaveVerbose,
    Func<LogExportInfo> Info)
{
    /// <summary>Runs each command on the calling thread.</summary>
    public static LogsOptions Immediate { get; } = new(
        run => run(),
        LogLevel.Debug,
        false,
        _ => { },
        _ => { },
        () => new LogExportInfo(AppInfo.Version, string.Empty, string.Empty));
}

/// <summary>The Logs window's list, with a bulk replace so a reload raises a single reset.</summary>
public sealed class LogList : System.Collections.ObjectModel.ObservableCollection<LogEntry>
{
    public void ReplaceAll(IEnumerable<LogEntry> entries)
    {
        // Going through Items skips the per-item events Clear and Add would raise, so listeners
        // see nothing until the notifications below.
        Items.Clear();
        foreach (LogEntry entry in entries)
            Items.Add(entry);

        OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(nameof(Count)));
        // "Item[]" is the indexer's property name that bindings watch.
        OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("Item[]"));
        // One Reset makes views re-read the whole list instead of handling each entry.
        OnCollectionChanged(new System.Collections.Specialized.NotifyCollectionChangedEventArgs(
            System.Collections.Specialized.NotifyCollectionChangedAction.Reset));
    }
}
