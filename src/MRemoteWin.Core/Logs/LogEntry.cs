using System;

namespace MRemoteWin.Core;

/// <summary>How serious a log entry is; the order is the filter's order (a level shows itself and above).</summary>
public enum LogLevel
{
    /// <summary>
    /// The filter compares levels with &lt;, so this order decides what a level shows; a level
    /// inserted elsewhere shifts every filter.
    /// </summary>
    Debug,
    Info,
    Warning,
    Error,
}

/// <summary>The part of the program an entry comes from.</summary>
public enum LogSource
{
    App,
    Connection,
    Clipboard,
    Vnc,
}

/// <summary>One logged line. A connection's entries carry its id (for the pane's scope) and its
/// name as it was then (the connection may be renamed or deleted later).</summary>
public sealed record LogEntry(
    Guid Id,
    DateTimeOffset Date,
    LogLevel Level,
    LogSource Source,
    string Message,
    Guid? ConnectionId,
    string? ConnectionName);

/// <summary>What an exported log says about the program that wrote it.</summary>
public sealed record LogExportInfo(string AppVersion, string OsVersion, string Architecture);
