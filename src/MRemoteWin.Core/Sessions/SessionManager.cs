using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using MRemoteWin;

namespace MRemoteWin.Core;

/// <summary>
/// The open sessions, as tabs in named panels. Opening runs the vault gate and the trust prompt
/// for risky settings; only the active panel's tabs are shown, one of them active.
/// </summary>
public sealed class SessionManager
{
    private readonly ConnectionStore _store;
    private readonly Func<ConnectionItem, IReadOnlyList<ConnectionRisk>, bool> _confirmRisk;
    private readonly Func<bool> _ensureVault;
    /// <summary>
    /// Panel order as shown; names are already normalized when added.
    /// </summary>
    private readonly List<string> _panels = [];
    // The tab last active in each panel, shown again when the panel is.
    private readonly Dictionary<string, Session> _lastActive = [];

    /// <param name="confirmRisk">Asks whether to connect despite the listed risky settings.</param>
    /// <param name="ensureVault">Unlocks (or creates) the vault; false while it stays locked.</param>
    public SessionManager(ConnectionStore store, Func<ConnectionItem, IReadOnlyList<ConnectionRisk>, bool> confirmRisk,
                          Func<bool> ensureVault)
    {
        _store = store;
        _confirmRisk = confirmRisk;
        _ensureVault = ensureVault;
    }

    /// <summary>Every open session, panel by panel in tab order.</summary>
    public ObservableCollection<Session> Sessions { get; } = [];

    public Session? Active { get; private set; }

    /// <summary>Raised when the active session or panel changes.</summary>
    public event Action? ActiveChanged;

    public IReadOnlyList<string> Panels => _panels;

    public string? ActivePanel { get; private set; }

    /// <summary>Raised when panels are added, renamed, closed, or tabs move between them.</summary>
    public event Action? PanelsChanged;

    /// <summary>Opens the connection in a tab of its own panel (else the active one), or activates
    /// its open tab unless <paramref name="newTab"/>. Null when the vault stays locked or the user
    /// declines the risky settings. Explicit <paramref name="credentials"/> skip the vault.</summary>
    public Session? Open(ConnectionItem item, bool newTab, ResolvedCredentials? credentials = null)
    {
        // Without newTab any open tab of the connection is reused, whatever panel it is in, and
        // its panel is shown.
        if (!newTab && Sessions.FirstOrDefault(s => s.Connection.Id == item.Id) is { } open)
        {
            Activate(open);
            return open;
        }
        // Explicit credentials skip the vault gate but not the trust prompt.
        if (credentials is null && !_ensureVault()) return null;
        if (!Admitted(item)) return null;

        // The connection's own panel wins, then the active panel; with neither, the first free
        // numbered name is used.
        var panel = PanelName.Normalize(item.Panel) is { Length: > 0 } own ? own : ActivePanel ?? NextPanelName();
        var session = new Session(item.Clone(), credentials ?? _store.Credentials(item.Id), panel);
        var panelAdded = AddPanel(panel);
        // Inserting right after the panel's last tab keeps each panel's tabs together in Sessions.
        Sessions.Insert(LastIndexIn(panel) + 1, session);
        // PanelsChanged is raised after the insert, so handlers see the new tab in its panel.
        if (panelAdded) PanelsChanged?.Invoke();
        Activate(session);
        return session;
    }

    public void Activate(Session session)
    {
        if (!Sessions.Contains(session)) return;
        // Remembered even when the tab is already active, so ActivatePanel comes back to it.
        _lastActive[session.Panel] = session;
        if (Active == session && ActivePanel == session.Panel) return;
        Active = session;
        ActivePanel = session.Panel;
        ActiveChanged?.Invoke();
    }

    public void Close(Guid id)
    {
        if (Find(id) is not { } session) return;
        // The index is taken before removal, so afterwards it points at the next tab. With A B C,
        // closing B activates C; closing C activates B.
        var index = SessionsIn(session.Panel).ToList().IndexOf(session);
        Sessions.Remove(session);
        if (_lastActive.GetValueOrDefault(session.Panel) == session) _lastActive.Remove(session.Panel);
        // Closing an inactive tab raises no ActiveChanged.
        if (Active != session) return;
        // The neighbour in the same panel takes over: the next tab, else the previous.
        var rest = SessionsIn(session.Panel);
        // The last tab closed leaves Active null while its panel stays active.
        Active = rest.Count == 0 ? null : rest[Math.Min(index, rest.Count - 1)];
        if (Active is not null) _lastActive[Active.Panel] = Active;
        ActiveChanged?.Invoke();
    }

    /// <summary>Closes the other tabs of that session's panel.</summary>
    public void CloseOthers(Guid id)
    {
        if (Find(id) is not { } keep) return;
        // Iterates a copy, since Close removes from Sessions.
        foreach (var other in SessionsIn(keep.Panel).Where(s => s != keep).ToList()) Close(other.Id);
        // The kept tab ends up active even if Close picked a neighbour first.
        Activate(keep);
    }

    /// <summary>The same tab connects again, with the connection's current settings and credentials
    /// (through the vault gate and the trust prompt when it is still in the tree).</summary>
    public void Reconnect(Guid id)
    {
        if (Find(id) is not { } session) return;
        // A connection still in the tree reconnects with its current settings through both gates.
        // One gone from the tree reconnects with the tab's own copy and is not prompted.
        if (_store.Item(session.Connection.Id) is { } item)
        {
            // A locked vault or a declined prompt leaves the session as it was.
            if (!_ensureVault() || !Admitted(item)) return;
            session.Restart(item.Clone(), _store.Credentials(item.Id));
        }
        else session.Restart(session.Connection, session.Credentials);
    }

    public void ReconnectAll()
    {
        // Iterates a copy of the list.
        foreach (var session in Sessions.ToList()) Reconnect(session.Id);
    }

    /// <summary>Activates the tab <paramref name="step"/> places on in the active panel, wrapping.</summary>
    public void SelectNext(int step)
    {
        if (ActivePanel is null) return;
        var tabs = SessionsIn(ActivePanel);
        if (tabs.Count == 0) return;
        var at = Active is null ? 0 : tabs.ToList().IndexOf(Active) + step;
        // With 3 tabs, an index of -1 wraps to 2 and 3 wraps to 0.
        Activate(tabs[Wrap(at, tabs.Count)]);
    }

    /// <summary>Moves the tab before <paramref name="before"/>, or to the end of its panel when null.</summary>
    public void Reorder(Guid id, Guid? before)
    {
        if (Find(id) is not { } session || before == id) return;
        var from = Sessions.IndexOf(session);
        // An unknown target, or one in another panel, sends the tab to the end of its own panel.
        var target = before is { } b && Find(b) is { } other && other.Panel == session.Panel
            ? Sessions.IndexOf(other)
            : LastIndexIn(session.Panel) + 1;
        // Move removes before inserting, so a later target shifts down by one. [A,B,C,D] with A
        // moved before D gives from 0, to 2, and [B,C,A,D].
        var to = target > from ? target - 1 : target;
        if (to != from) Sessions.Move(from, to);
    }

    /// <summary>Moves the tab to the end of another panel and shows it there.</summary>
    public void MoveToPanel(Guid id, string panel)
    {
        if (Find(id) is not { } session || session.Panel == panel || !_panels.Contains(panel)) return;
        var old = session.Panel;
        // The old panel forgets the tab, so showing that panel again falls back to its first tab.
        if (_lastActive.GetValueOrDefault(old) == session) _lastActive.Remove(old);
        session.Panel = panel;
        var from = Sessions.IndexOf(session);
        // The session already carries the new panel name, so it must not count as that panel's
        // last tab. With no other tab there, it goes to the end of Sessions.
        var to = LastIndexIn(panel, except: session) + 1;
        Sessions.Move(from, to > from ? to - 1 : to);
        PanelsChanged?.Invoke();
        Activate(session);
    }

    /// <summary>The tabs of one panel, in order.</summary>
    public IReadOnlyList<Session> SessionsIn(string panel) => Sessions.Where(s => s.Panel == panel).ToList();

    /// <summary>Adds an empty panel with a fresh name and shows it.</summary>
    public string NewPanel()
    {
        var name = NextPanelName();
        AddPanel(name);
        PanelsChanged?.Invoke();
        ActivatePanel(name);
        return name;
    }

    /// <summary>Shows the panel, with the tab that was last active in it.</summary>
    public void ActivatePanel(string name)
    {
        if (!_panels.Contains(name) || ActivePanel == name) return;
        ActivePanel = name;
        // Null for an empty panel.
        Active = _lastActive.GetValueOrDefault(name) ?? SessionsIn(name).FirstOrDefault();
        ActiveChanged?.Invoke();
    }

    /// <summary>Renames a panel and moves its tabs along. A blank or taken name is ignored.</summary>
    public void RenamePanel(string name, string newName)
    {
        // Normalized first, so "  A   B " and "A B" count as the same name; renaming to the
        // current name is ignored as taken.
        newName = PanelName.Normalize(newName);
        var index = _panels.IndexOf(name);
        if (index < 0 || newName.Length == 0 || _panels.Contains(newName)) return;
        _panels[index] = newName;
        // SessionsIn returns a copy, so changing Panel while iterating is fine.
        foreach (var session in SessionsIn(name)) session.Panel = newName;
        if (_lastActive.Remove(name, out var last)) _lastActive[newName] = last;
        if (ActivePanel == name) ActivePanel = newName;
        PanelsChanged?.Invoke();
    }

    /// <summary>Closes the panel with its tabs; its neighbour is shown when it was active.</summary>
    public void ClosePanel(string name)
    {
        var index = _panels.IndexOf(name);
        if (index < 0) return;
        // Each Close may pick a neighbour and raise ActiveChanged; Active is reset below once the
        // panel is gone.
        foreach (var session in SessionsIn(name)) Close(session.Id);
        _panels.RemoveAt(index);
        _lastActive.Remove(name);
        PanelsChanged?.Invoke();
        if (ActivePanel != name) return;
        ActivePanel = null;
        Active = null;
        // After removal, the index names the next panel, else the last one. ActivePanel was
        // cleared above, so ActivatePanel's same-panel check cannot skip it.
        if (_panels.Count > 0) ActivatePanel(_panels[Math.Min(index, _panels.Count - 1)]);
        else ActiveChanged?.Invoke();
    }

    /// <summary>Shows the panel <paramref name="step"/> places on, wrapping.</summary>
    public void SelectNextPanel(int step)
    {
        if (_panels.Count == 0) return;
        // With no active panel the first one is shown.
        var at = ActivePanel is null ? 0 : _panels.IndexOf(ActivePanel) + step;
        ActivatePanel(_panels[Wrap(at, _panels.Count)]);
    }

    private Session? Find(Guid id) => Sessions.FirstOrDefault(s => s.Id == id);

    // The trust prompt: a connection with risky settings not yet trusted asks once; yes trusts it.
    private bool Admitted(ConnectionItem item)
    {
        if (_store.Trust.IsTrusted(item)) return true;
        if (!_confirmRisk(item, ConnectionTrust.Risks(item))) return false;
        // Trust is recorded only after a yes, so a declined connection asks again next time.
        _store.Trust.Trust(item);
        return true;
    }

    private bool AddPanel(string name)
    {
        if (_panels.Contains(name)) return false;
        _panels.Add(name);
        return true;
    }

    // Where the panel's tabs end in Sessions; tabs of a new panel go after all others.
    private int LastIndexIn(string panel, Session? except = null)
    {
        for (var i = Sessions.Count - 1; i >= 0; i--)
            if (Sessions[i].Panel == panel && Sessions[i] != except) return i;
        // A panel with no tabs yields the last index, so its tabs go after all others; an empty
        // Sessions gives -1 and an insert at 0.
        return Sessions.Count - 1;
    }

    private string NextPanelName()
    {
        // Takes the lowest free number: with label 1 and label 3 present, label 2 is chosen.
        for (var n = 1; ; n++)
            if (!_panels.Contains($"{Strings.PanelLabel} {n}")) return $"{Strings.PanelLabel} {n}";
    }

    /// <summary>
    /// C# % keeps the sign, so -1 % 3 is -1; adding the count and taking % again gives 2 for any
    /// index.
    /// </summary>
    private static int Wrap(int index, int count) => ((index % count) + count) % count;
}
