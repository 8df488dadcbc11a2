using System;
using System.Collections.Specialized;
using MRemoteWin;

namespace MRemoteWin.Core;

/// <summary>Writes each session's life to the log, under its connection: connecting, connected,
/// and how it ended (the reason as a warning, a failure as an error).</summary>
public static class SessionLog
{
    /// <summary>
    /// Only sessions added after Attach are logged.
    /// </summary>
    public static void Attach(SessionManager sessions, LogStore log)
    {
        sessions.Sessions.CollectionChanged += (_, e) =>
        {
            // A Move lists the moved tab as new and old too; only arrivals and departures count.
            if (e.Action is NotifyCollectionChangedAction.Add or NotifyCollectionChangedAction.Replace)
                foreach (Session session in e.NewItems!)
                {
                    session.StateChanged += () => Write(log, session);
                    // Logs the state the session arrives in, which is normally Connecting.
                    Write(log, session);
                }
            // A Replace both adds and removes, so it falls into both branches.
            if (e.Action is NotifyCollectionChangedAction.Remove or NotifyCollectionChangedAction.Replace)
                foreach (Session session in e.OldItems!)
                    // Closing a live tab ends it; one that already went down has said so.
                    if (session.State.Phase is SessionPhase.Connecting or SessionPhase.Connected)
                        Add(log, session, LogLevel.Info, Strings.LogClosed);
        };
    }

    private static void Write(LogStore log, Session session)
    {
        var state = session.State;
        // The arms are tried in order. A clean end has no reason; a failure is caught before the
        // general reason case, which logs Closed and Disconnected reasons as warnings.
        var (level, message) = state switch
        {
            { Phase: SessionPhase.Connecting } => (LogLevel.Info, Strings.LogConnecting),
            { Phase: SessionPhase.Connected } => (LogLevel.Info, Strings.LogConnected),
            { Reason: null } => (LogLevel.Info, Strings.LogClosed),
            { Failed: true } => (LogLevel.Error, state.Reason!),
            _ => (LogLevel.Warning, state.Reason!),
        };
        Add(log, session, level, message);
    }

    private static void Add(LogStore log, Session session, LogLevel level, string message) =>
        log.Add(level, LogSource.Connection, message, session.Connection.Id, session.Connection.Name);
}
