using System;
using MRemoteWin.Core;

namespace MRemoteWin.ViewModels;

/// <summary>One open connection, by its tab and by its toggle.</summary>
public sealed class SessionViewModel : ObservableObject
{
    /// <summary>One open connection.</summary>
    public SessionViewModel(Session session)
    {
        // Every member below reads Session on each get, so nothing is copied here and a fresh
        // state shows once the change is announced.
        Session = session;
        // The handler is never removed, so the session keeps this view model reachable for as long
        // as the session lives. In StatusColor a Connecting or Connected phase wins over any
        // Reason. Any other phase, Disconnected included, gets the third glyph.
        session.StateChanged += () => OnPropertyChanged(string.Empty);   // empty name - everything on it reads the state
    }

    /// <summary>The connection this is a tab for.</summary>
    public Session Session { get; }

    /// <summary>Its identity.</summary>
    public Guid Id => Session.Id;

    /// <summary>The tab label.</summary>
    public string Title => Session.Title;

    /// <summary>What the tab and its toggle say about the connection.</summary>
    public string ToolTip => $"{ConnectionProtocols.Wire(Session.Connection.Proto)} {Session.Connection.Host}";

    /// <summary>The symbol the toggle's status badge shows, by the session's phase.</summary>
    public string StatusGlyph => Session.State.Phase switch
    {
        SessionPhase.Connecting => "\uE895",
        SessionPhase.Connected  => "\uE73E",
        _ => "\uE711",
    };

    /// <summary>The tone the toggle's status badge is filled with, by the session's phase.</summary>
    public string StatusColor => Session.State switch
    {
        { Phase: SessionPhase.Connecting } => "Connecting",
        { Phase: SessionPhase.Connected }  => "Connected",
        { Reason: not null }               => "Error",
        _ => "Closed",
    };

    /// <summary>The symbol the toggle shows - the one the tree shows for the same connection.</summary>
    public string ProtocolGlyph => TreeNodeViewModel.GlyphFor(false, Session.Connection.Proto);

    /// <summary>True once the client has gone, so the tab shows the last of the connection instead of a blank.</summary>
    public bool IsDisconnected => Session.State.Phase == SessionPhase.Disconnected;

    /// <summary>What the disconnected session should show.</summary>
    public string DisconnectMessage => Session.State.Reason ?? Strings.SessionClosed;

    /// <summary>
    /// Nothing in this class makes it exclusive; whoever sets it must clear the others.
    /// </summary>
    private bool _isActive;

    /// <summary>Whether this tab is the one on top - the toolbars show only the active session's actions.</summary>
    public bool IsActive { get => _isActive; set => Set(ref _isActive, value); }
}
