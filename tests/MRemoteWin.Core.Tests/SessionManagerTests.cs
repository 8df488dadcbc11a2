/*
 * Exercises SessionManager over a real ConnectionStore in a temporary folder. The tests cover
 * opening tabs with credentials from the vault, the trust prompt for risky settings, panel and tab
 * order, reconnects, and the state changes SessionLog turns into log lines. The manager gets two
 * callbacks that the tests steer through fields: one records each list of risks it is asked about
 * and answers with _accept, the other answers the vault-unlock question with _unlock. Each test
 * gets a fresh folder and store, both removed in Dispose.
 */
using MRemoteWin.Core;

namespace MRemoteWin.Core.Tests;

/// <summary>Tabs, panels and session states through the calls MainViewModel makes, on a real store.</summary>
public sealed class SessionManagerTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("mrm-sessions-").FullName;
    private readonly ConnectionStore _store;
    private readonly List<IReadOnlyList<ConnectionRisk>> _prompts = [];
    private bool _accept = true, _unlock = true;

    public SessionManagerTests()
    {
        // The callback passed here invokes whatever action it is given straight away, on the
        // calling thread.
        _store = ConnectionStoreTests.NewStore(_dir, a => a());
    }

    /// <summary>The name the n-th new panel gets.</summary>
    private static string P(int n) => $"{Strings.PanelLabel} {n}";

    public void Dispose()
    {
        _store.Dispose();
        Directory.Delete(_dir, true);
    }

    private SessionManager Manager() =>
        new(_store, (_, risks) => { _prompts.Add(risks); return _accept; }, () => _unlock);

    /// <summary>
    /// Saves a new RDP item with host name.lan and user u-name, then reads it back so tests hold
    /// the stored copy with its assigned Id.
    /// </summary>
    private ConnectionItem Add(string name, string panel = "", Action<ConnectionItem>? edit = null)
    {
        var item = new ConnectionItem(name, ConnectionProtocol.RDP) { Host = name + ".lan", Username = "u-" + name, Panel = panel };
        edit?.Invoke(item);
        return _store.Item(_store.Create(item, null))!;
    }

    private static string[] Titles(IEnumerable<Session> sessions) => sessions.Select(s => s.Title).ToArray();

    [Fact]
    public void OpenReusesTheTabUnlessANewOneIsAskedAndPicksThePanel()
    {
        _store.CreateVault("master", false);
        var a = Add("a");
        _store.SetPassword("pw", a.Id);
        var work = Add("w", panel: "Work");
        var sessions = Manager();

        // The first tab of a connection with no panel set gets a new numbered panel.
        var first = sessions.Open(a, false)!;
        Assert.Equal([P(1)], sessions.Panels);
        // The username comes from the item and the password from the vault entry set above.
        Assert.Equal(("u-a", "pw"), (first.Credentials.Username, first.Credentials.Password));
        Assert.NotSame(a, first.Connection);                       // a private clone
        Assert.Same(first, sessions.Open(a, false));
        var second = sessions.Open(a, true)!;
        Assert.NotSame(first, second);
        Assert.Same(second, sessions.Active);

        var w = sessions.Open(work, false)!;                       // its own panel
        Assert.Equal([P(1), "Work"], sessions.Panels);
        Assert.Equal(("Work", "Work"), (w.Panel, sessions.ActivePanel));
        // A connection not in the store, with credentials given directly, lands in whichever panel
        // is active.
        var quick = sessions.Open(new ConnectionItem("q", ConnectionProtocol.SSH), true, new ResolvedCredentials("me", "", ""))!;
        Assert.Equal(("Work", "me"), (quick.Panel, quick.Credentials.Username));   // the active panel
        Assert.Same(first, sessions.Open(a, false));               // reuse shows the other panel
        Assert.Equal(P(1), sessions.ActivePanel);
        // Two tabs for a, one for w and the quick one.
        Assert.Equal(4, sessions.Sessions.Count);
    }

    [Fact]
    public void VaultGateAndTrustPromptStopTheOpen()
    {
        // Drive redirection is reported as a FolderShare risk.
        var risky = Add("r", edit: i => i.Rdp.RedirectDrives = true);
        var sessions = Manager();

        _unlock = false;
        Assert.Null(sessions.Open(risky, false));
        Assert.Empty(_prompts);                                    // locked vault: not even asked
        // A quick connection with credentials given directly opens even while the vault gate
        // answers no.
        Assert.NotNull(sessions.Open(new ConnectionItem("q", ConnectionProtocol.VNC), true, new ResolvedCredentials("", "", "")));

        _unlock = true;
        _accept = false;
        Assert.Null(sessions.Open(risky, false));
        Assert.Equal(RiskKind.FolderShare, Assert.Single(Assert.Single(_prompts)).Kind);
        // Only the quick tab exists; the refused open added none.
        Assert.Single(sessions.Sessions);

        _accept = true;
        Assert.NotNull(sessions.Open(risky, false));
        Assert.NotNull(sessions.Open(risky, true));                // trusted now: no second prompt
        // One refused prompt and one accepted.
        Assert.Equal(2, _prompts.Count);
    }

    [Fact]
    public void PanelsAreCreatedRenamedAndClosedWithTheirTabs()
    {
        var sessions = Manager();
        var changes = 0;
        sessions.PanelsChanged += () => changes++;
        var a = sessions.Open(Add("a"), false)!;
        var b = sessions.Open(Add("b"), false)!;
        var c = sessions.Open(Add("c"), false)!;
        // NewPanel activates the empty panel, so no tab is active.
        Assert.Equal(P(2), sessions.NewPanel());
        Assert.Equal((P(2), null), (sessions.ActivePanel, sessions.Active));
        var d = sessions.Open(Add("d"), false)!;

        sessions.RenamePanel(P(1), P(2));                          // taken: ignored
        // The name is trimmed, and the tabs in the panel follow the rename.
        sessions.RenamePanel(P(1), " Ops ");
        Assert.Equal(["Ops", P(2)], sessions.Panels);
        Assert.Equal(["a", "b", "c"], Titles(sessions.SessionsIn("Ops")));
        Assert.Equal("Ops", a.Panel);

        sessions.ActivatePanel("Ops");
        Assert.Same(c, sessions.Active);                           // the tab last active there
        sessions.Activate(b);
        sessions.Close(b.Id);
        Assert.Same(c, sessions.Active);                           // the next tab takes over
        // Tabs in other panels are left alone, so d stays open.
        sessions.CloseOthers(c.Id);
        Assert.Equal(["c", "d"], Titles(sessions.Sessions));

        // Closing a panel closes its tabs and makes the remaining panel active.
        sessions.ClosePanel("Ops");
        Assert.Equal(["d"], Titles(sessions.Sessions));
        Assert.Equal([P(2)], sessions.Panels);
        Assert.Equal((P(2), d), (sessions.ActivePanel, sessions.Active));
        // Only a lower bound is checked, since other calls besides the panel edits may also raise
        // the event.
        Assert.True(changes >= 4);
    }

    [Fact]
    public void TabsMoveReorderAndSelectionWraps()
    {
        var sessions = Manager();
        var a = sessions.Open(Add("a"), false)!;
        var b = sessions.Open(Add("b"), false)!;
        var c = sessions.Open(Add("c"), false)!;
        sessions.NewPanel();
        var x = sessions.Open(Add("x"), false)!;

        // c moves before a. Passing null later moves it to the end of its own panel, which is
        // still ahead of x in the second panel.
        sessions.Reorder(c.Id, a.Id);
        Assert.Equal(["c", "a", "b", "x"], Titles(sessions.Sessions));
        sessions.Reorder(c.Id, null);                              // to the end of its panel
        Assert.Equal(["a", "b", "c", "x"], Titles(sessions.Sessions));

        // Moving to another panel puts the tab at that panel's end and makes both the tab and the
        // panel active.
        sessions.MoveToPanel(a.Id, P(2));
        Assert.Equal(["b", "c", "x", "a"], Titles(sessions.Sessions));
        Assert.Equal((P(2), a), (sessions.ActivePanel, sessions.Active));

        sessions.SelectNext(1);
        Assert.Same(x, sessions.Active);                           // past the last: the first
        sessions.SelectNext(-1);                                   // before the first: the last
        Assert.Same(a, sessions.Active);
        // With two panels, stepping either way from one reaches the other.
        sessions.SelectNextPanel(1);
        Assert.Equal(P(1), sessions.ActivePanel);
        sessions.SelectNextPanel(-1);
        Assert.Equal(P(2), sessions.ActivePanel);
        sessions.ActivatePanel(P(1));
        Assert.Same(c, sessions.Active);                           // its last active tab again
        sessions.MoveToPanel(a.Id, P(1));                          // back to an earlier panel: its end
        // a goes after c at the end of the first panel, still ahead of x.
        Assert.Equal(["b", "c", "a", "x"], Titles(sessions.Sessions));
    }

    [Fact]
    public void ReconnectRestartsTheSameTabWithCurrentSettings()
    {
        var item = Add("a");
        var sessions = Manager();
        var session = sessions.Open(item, false)!;
        var restarts = 0;
        session.Reconnecting += () => restarts++;
        session.Fail("boom");

        var changed = item.Clone();
        changed.Host = "new.lan";
        _store.UpdateProperties(changed, false);
        // Reconnect reloads the connection from the store, so the edited host is used, and it
        // raises Reconnecting once.
        sessions.Reconnect(session.Id);
        Assert.Equal((1, SessionPhase.Connecting, "new.lan"), (restarts, session.State.Phase, session.Connection.Host));

        changed = changed.Clone();
        changed.Rdp.IgnoreCertificate = true;                      // risky since: asks again
        _store.UpdateProperties(changed, false);
        _accept = false;
        // With the new risk refused, ReconnectAll leaves the tab as it was: no restart, the old
        // host kept, and the tab still open.
        sessions.ReconnectAll();
        Assert.Equal((1, "new.lan"), (restarts, session.Connection.Host));
        Assert.Single(sessions.Sessions);
    }

    [Fact]
    public void StatesAndLogLinesTellACleanEndFromAFailure()
    {
        var log = new LogStore(null);
        var sessions = Manager();
        // Attach must come before the opens, or their Connecting lines are missed.
        SessionLog.Attach(sessions, log);
        var a = sessions.Open(Add("a"), false)!;
        var b = sessions.Open(Add("b"), true)!;
        sessions.Reorder(b.Id, a.Id);                              // a move is no new tab

        a.SetState(SessionState.Connected);
        a.SetState(SessionState.Connected);                        // no change, no line
        // Disconnected with no reason is a clean end: phase Ended, logged at Info as closed. With
        // a reason the phase stays Disconnected and the line is a warning.
        a.SetState(SessionState.Disconnected());
        Assert.Equal((SessionPhase.Ended, null), (a.State.Phase, a.State.Reason));
        b.SetState(SessionState.Disconnected("dropped"));
        Assert.Equal((SessionPhase.Disconnected, "dropped"), (b.State.Phase, b.State.Reason));
        // Closed with a reason ends the tab but still logs a warning.
        b.SetState(SessionState.Closed("taken over"));
        Assert.Equal((SessionPhase.Ended, "taken over"), (b.State.Phase, b.State.Reason));
        // Fail logs at Error level.
        b.Fail("refused");
        Assert.Equal((SessionPhase.Disconnected, "refused"), (b.State.Phase, b.State.Reason));
        sessions.Close(a.Id);                                      // already ended: nothing more
        var c = sessions.Open(Add("c"), false)!;
        sessions.Close(c.Id);                                      // a live tab closed

        var lines = log.All.Select(e => (e.ConnectionName, e.Level, e.Message)).ToArray();
        Assert.Equal(
        [
            ("a", LogLevel.Info, Strings.LogConnecting), ("b", LogLevel.Info, Strings.LogConnecting),
            ("a", LogLevel.Info, Strings.LogConnected), ("a", LogLevel.Info, Strings.LogClosed),
            ("b", LogLevel.Warning, "dropped"), ("b", LogLevel.Warning, "taken over"), ("b", LogLevel.Error, "refused"),
            ("c", LogLevel.Info, Strings.LogConnecting), ("c", LogLevel.Info, Strings.LogClosed),
        ], lines);
        Assert.All(log.All, e => Assert.Equal(LogSource.Connection, e.Source));
        // Entries carry the stored connection's Id.
        Assert.Equal(a.Connection.Id, log.All[0].ConnectionId);
    }
}
