using System.Windows;
using MRemoteWin.Core;
using MRemoteWin.Rdp;
using MRemoteWin.Ssh;
using MRemoteWin.ViewModels;
using MRemoteWin.Vnc;

namespace MRemoteWin.Views;

/// <summary>
/// One tab's pane: makes the protocol's view for the tab's session and connects it. When the
/// session goes down with a reason the message shows with Reconnect, Close tab and Show logs;
/// a reconnect replaces the view with a new one.
/// </summary>
public partial class SessionHost : IDisposable
{
    private readonly SessionViewModel _tab;
    private readonly Action _reconnect;
    private readonly Action _closeTab;
    private readonly Action _showLogs;
    private ISessionView? _view;

    public SessionHost(SessionViewModel tab, Action reconnect, Action closeTab, Action showLogs)
    {
        _tab = tab;
        _reconnect = reconnect;
        _closeTab = closeTab;
        _showLogs = showLogs;
        InitializeComponent();
        // Both handlers are removed in Dispose. Until then the session holds a reference to this
        // host.
        tab.Session.StateChanged += ShowState;
        tab.Session.Reconnecting += Start;
        Start();
    }

    private Session Session => _tab.Session;

    /// <summary>Drops the current view, if any, and connects a new one.</summary>
    private void Start()
    {
        // The old view is disposed before the new one is made, so two views never serve one
        // session.
        DropView();
        _view = Session.Connection.Proto switch
        {
            ConnectionProtocol.RDP => new RdpSessionView(Session),
            ConnectionProtocol.SSH => new SshSessionView(Session),
            ConnectionProtocol.VNC => new VncSessionView(Session),
            _ => null,
        };
        // The session restarts the remote clipboard through its RDP view.
        Session.ServerClipboardRestarter = _view is RdpSessionView rdp ? rdp.RestartServerClipboard : null;
        // Reconnect is hidden for a protocol with no view, since every attempt would fail the same
        // way.
        ReconnectButton.Visibility = _view is null ? Visibility.Collapsed : Visibility.Visible;
        // Shown before connecting, so the banner follows the session's current state from the
        // start.
        ShowState();
        if (_view is null)
        {
            Session.Fail(string.Format(Strings.UnsupportedProtocol, ConnectionProtocols.Wire(Session.Connection.Proto)));
            return;
        }
        Slot.Content = _view.Element;
        _view.Connect();
    }

    private void ShowState()
    {
        var down = Session.State.Reason is not null;
        Message.Text = down ? _tab.DisconnectMessage : "";
        Banner.Visibility = down ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Gives the session the keyboard.</summary>
    public void FocusSession() => _view?.FocusSession();

    private void OnReconnect(object sender, RoutedEventArgs e) => _reconnect();

    private void OnCloseTab(object sender, RoutedEventArgs e) => _closeTab();

    private void OnShowLogs(object sender, RoutedEventArgs e) => _showLogs();

    private void DropView()
    {
        // The element is taken out of the slot before its view is disposed.
        Slot.Content = null;
        _view?.Dispose();
        _view = null;
        // Cleared, so the session never calls into a disposed RDP view.
        Session.ServerClipboardRestarter = null;
    }

    public void Dispose()
    {
        // Unhooked first, so no state change or reconnect reaches a host that is being torn down.
        Session.StateChanged -= ShowState;
        Session.Reconnecting -= Start;
        DropView();
    }
}
