using System;

namespace MRemoteWin.Core;

/// <summary>Where a session is in its life.</summary>
public enum SessionPhase
{
    Connecting,
    Connected,
    /// <summary>The client has gone with a reason; the tab stays open with its message.</summary>
    Disconnected,
    /// <summary>The session is over: cleanly (no reason, its tab closes) or closed by the remote side with a reason.</summary>
    Ended,
}

/// <summary>A session's phase and, when it went down, why.</summary>
public sealed record SessionState
{
    /// <summary>
    /// States come only from the factories, so Ended without a reason arises only from
    /// Disconnected(null).
    /// </summary>
    private SessionState(SessionPhase phase, string? reason, bool failed = false)
    {
        Phase = phase;
        Reason = reason;
        Failed = failed;
    }

    public SessionPhase Phase { get; }

    /// <summary>Why the session went down; null while it is up and after a clean end.</summary>
    public string? Reason { get; }

    /// <summary>True when the session failed (Session.Fail): the reason is logged as an error.</summary>
    internal bool Failed { get; }

    public static SessionState Connecting { get; } = new(SessionPhase.Connecting, null);
    public static SessionState Connected { get; } = new(SessionPhase.Connected, null);

    /// <summary>The client has gone. With no reason this is a clean end (Ended, its tab closes);
    /// a reason keeps the tab open with it.</summary>
    public static SessionState Disconnected(string? reason = null) =>
        reason is null ? new(SessionPhase.Ended, null) : new(SessionPhase.Disconnected, reason);

    /// <summary>The remote side ended a session that was up, for the given reason.</summary>
    public static SessionState Closed(string reason) => new(SessionPhase.Ended, reason);

    /// <summary>
    /// This differs from Disconnected(reason) only in Failed, so the two compare unequal and a
    /// failure after a disconnect with the same reason is still raised.
    /// </summary>
    internal static SessionState Failure(string reason) => new(SessionPhase.Disconnected, reason, true);
}

/// <summary>One open connection: a tab in a panel. The protocol view drives its state.</summary>
public sealed class Session
{
    internal Session(ConnectionItem connection, ResolvedCredentials credentials, string panel)
    {
        Connection = connection;
        Credentials = credentials;
        Panel = panel;
    }

    /// <summary>
    /// Each tab gets its own id; tabs of one connection share only Connection.Id.
    /// </summary>
    public Guid Id { get; } = Guid.NewGuid();

    /// <summary>A private clone of the connection, so editing the tree does not reach a running session.</summary>
    public ConnectionItem Connection { get; private set; }

    /// <summary>The user name, domain and password the session logs in with.</summary>
    public ResolvedCredentials Credentials { get; private set; }

    /// <summary>The tab label.</summary>
    public string Title => Connection.Name;

    /// <summary>The name of the panel the tab is in.</summary>
    public string Panel { get; internal set; }

    public SessionState State { get; private set; } = SessionState.Connecting;

    /// <summary>Raised after State has changed.</summary>
    public event Action? StateChanged;

    /// <summary>Raised when the same tab is to connect again: the host replaces its view and connects it.</summary>
    public event Action? Reconnecting;

    /// <summary>What restarts the clipboard on the remote desktop; the host sets it to its RDP view's.</summary>
    public Action? ServerClipboardRestarter { get; set; }

    public void SetState(SessionState state)
    {
        // Record equality compares phase, reason and Failed, so setting an equal state raises
        // nothing.
        if (state == State) return;
        State = state;
        StateChanged?.Invoke();
    }

    /// <summary>Disconnects with the reason, logged as an error.</summary>
    public void Fail(string reason) => SetState(SessionState.Failure(reason));

    /// <summary>Restarts the remote clipboard process of an RDP session (when its sharing stalls).</summary>
    public void RestartServerClipboard() => ServerClipboardRestarter?.Invoke();

    /// <summary>Connects again, with the connection and credentials as they are now.</summary>
    internal void Restart(ConnectionItem connection, ResolvedCredentials credentials)
    {
        // The new connection and credentials are set first, so StateChanged and Reconnecting
        // handlers see them.
        Connection = connection;
        Credentials = credentials;
        SetState(SessionState.Connecting);
        // Raised even when the state was already Connecting and StateChanged stayed quiet.
        Reconnecting?.Invoke();
    }
}
