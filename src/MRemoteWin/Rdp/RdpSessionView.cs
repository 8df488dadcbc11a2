/*
 * Embeds an RDP ActiveX client in a WPF element through a WindowsFormsHost and a black Panel, and
 * turns the session's connection into control settings and the control's events into session
 * states. Connect validates the connection, creates the control, wires its events and queues
 * StartConnection, which runs once the host is visible and then sets every property, calls Connect
 * and starts a 30-second timeout. After LoginComplete, size changes are debounced and pushed to
 * the remote desktop by ApplySize. The flags _timedOut, _idle and _loggedIn are shared between the
 * timeout, idle and disconnect handlers so that each ending is reported once, with the right
 * state.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using MRemoteWin.Core;
using MRemoteWin.Views;

namespace MRemoteWin.Rdp;

#pragma warning disable CA1416

internal sealed class RdpSessionView : ISessionView
{
    private readonly Session _session;
    private readonly WindowsFormsHost _host;
    private readonly Panel _panel;
    /// <summary>
    /// Debounce timer: every SizeChanged after login restarts it, so ApplySize runs only once the
    /// host size has stayed unchanged for 300 ms.
    /// </summary>
    private readonly DispatcherTimer _resize;
    private readonly DispatcherTimer _connectTimeout;

    private const int ConnectTimeoutSeconds = 30;
    private const int MaxReconnectAttempts = 2;

    /// <summary>
    /// Set by OnConnectTimeout so the Disconnected event that follows its own Disconnect call does
    /// not report a second failure.
    /// </summary>
    private bool _timedOut;
    private RdpClientHost? _rdp;
    private RdpPlan? _plan;
    private bool _loggedIn;
    /// <summary>
    /// Last size and desktop scale sent to the remote session; null forces the next ApplySize to
    /// send, and each login resets it.
    /// </summary>
    private (int Width, int Height, uint DesktopScale)? _applied;
    /// <summary>
    /// StartConnection is queued both from Connect and on every visibility change, so this flag
    /// limits it to one run.
    /// </summary>
    private bool _started;
    private bool _disposed;
    /// <summary>
    /// Marks a disconnect requested by OnIdle, so OnDisconnected reports the idle message instead
    /// of classifying the reason code.
    /// </summary>
    private bool _idle;

    public RdpSessionView(Session session)
    {
        _session = session;
        _host = new WindowsFormsHost();
        _panel = new Panel { Dock = DockStyle.Fill, BackColor = System.Drawing.Color.Black };
        _host.Child = _panel;

        _resize = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        _resize.Tick += (_, _) => { _resize.Stop(); ApplySize(); };
        _host.SizeChanged += (_, _) =>
        {
            if (_loggedIn) { _resize.Stop(); _resize.Start(); }
        };

        _connectTimeout = new DispatcherTimer { Interval = TimeSpan.FromSeconds(ConnectTimeoutSeconds) };
        _connectTimeout.Tick += (_, _) => OnConnectTimeout();
    }

    public FrameworkElement Element => _host;

    public void Connect()
    {
        // A validation failure returns before any control is created, so _rdp stays null and later
        // handlers do nothing.
        var invalid = ConnectionValidation.Error(_session.Connection);
        if (invalid is not null)
        {
            _session.Fail(invalid);
            return;
        }

        var classId = RdpClientHost.AvailableClassId();
        if (classId is null)
        {
            _session.Fail(Strings.RdpMissing);
            return;
        }

        _rdp = new RdpClientHost(classId) { Dock = DockStyle.Fill };
        _rdp.Connected += () =>
        {
            _connectTimeout.Stop();
            _session.SetState(SessionState.Connected);
        };
        _rdp.LoginComplete += () =>
        {
            _loggedIn = true;
            _applied = null;
            ApplySize();
        };
        // These handlers go through the dispatcher and check _disposed because queued work can run
        // after Dispose has started.
        _rdp.AutoReconnecting += _ =>
            _host.Dispatcher.InvokeAsync(() =>
            {
                if (!_disposed) _session.SetState(SessionState.Connecting);
            });
        _rdp.AutoReconnected += () =>
            _host.Dispatcher.InvokeAsync(() =>
            {
                if (!_disposed) _session.SetState(SessionState.Connected);
            });
        _rdp.IdleTimeout += () => _host.Dispatcher.InvokeAsync(OnIdle);
        _rdp.Disconnected += reason => _host.Dispatcher.InvokeAsync(() => OnDisconnected(reason));
        _rdp.FatalError += code =>
            _host.Dispatcher.InvokeAsync(() => _session.Fail(string.Format(Strings.RdpFatal, code)));

        ((System.ComponentModel.ISupportInitialize)_rdp).BeginInit();
        _panel.Controls.Add(_rdp);
        ((System.ComponentModel.ISupportInitialize)_rdp).EndInit();

        // StartConnection returns while the host is hidden, so a view created hidden connects the
        // first time it becomes visible; later changes are ignored through _started.
        _host.IsVisibleChanged += (_, _) =>
        {
            if (_host.IsVisible)
                _host.Dispatcher.InvokeAsync(StartConnection, DispatcherPriority.Loaded);
        };

        // Loaded priority runs after pending layout and render work, so ActualWidth and
        // ActualHeight are set when DeviceSize reads them.
        _host.Dispatcher.InvokeAsync(StartConnection, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Converts the host's size to device pixels with the horizontal DPI scale for both axes,
    /// clamping each side to at least 1; for example 800 by 600 at scale 1.5 gives 1200 by 900.
    /// </summary>
    private (int Width, int Height, double Scale) DeviceSize()
    {
        var dpi = VisualTreeHelper.GetDpi(_host).DpiScaleX;
        return ((int)Math.Round(Math.Max(1, _host.ActualWidth) * dpi),
            (int)Math.Round(Math.Max(1, _host.ActualHeight) * dpi), dpi);
    }

    private void StartConnection()
    {
        if (_disposed || _started || _rdp is null || !_host.IsVisible) return;
        // If the control still has no RawOcx, the method returns before setting _started, so a
        // later visibility change can try again.
        if (_rdp.RawOcx is null) _rdp.CreateControl();
        if (_rdp.RawOcx is null) return;
        _started = true;

        var (width, height, scale) = DeviceSize();
        var plan = RdpPlan.From(_session.Connection, _session.Credentials, width, height, scale);
        _plan = plan;

        try
        {
            dynamic ocx = _rdp.Ocx;
            ocx.Server = plan.Server;
            ocx.UserName = plan.UserName;
            ocx.Domain = plan.Domain;
            ocx.ColorDepth = plan.ColorDepth;
            ocx.DesktopWidth = plan.Width;
            ocx.DesktopHeight = plan.Height;
            ocx.FullScreen = plan.FullScreen;
            ocx.FullScreenTitle = _session.Title;

            dynamic adv = ocx.AdvancedSettings9;
            adv.RDPPort = plan.Port;
            // An empty password is not written to the control.
            if (plan.Password.Length > 0) adv.ClearTextPassword = plan.Password;
            adv.EnableCredSspSupport = plan.Nla;
            adv.SmartSizing = plan.SmartSizing;
            adv.RedirectClipboard = plan.RedirectClipboard;
            adv.RedirectDrives = plan.RedirectDrives;
            adv.RedirectPrinters = plan.RedirectPrinters;
            adv.RedirectSmartCards = plan.RedirectSmartCards;
            adv.PerformanceFlags = plan.PerformanceFlags;
            adv.BitmapPersistence = plan.CacheBitmaps ? 1 : 0;
            if (plan.LoadBalanceInfo.Length > 0) adv.LoadBalanceInfo = plan.LoadBalanceInfo;
            // Without a positive IdleMinutes no idle timeout is set, so OnIdle depends on this
            // value.
            if (plan.IdleMinutes > 0) adv.MinutesToIdleTimeout = plan.IdleMinutes;
            adv.AudioRedirectionMode = plan.AudioMode;
            adv.AuthenticationLevel = plan.AuthenticationLevel;
            adv.EnableAutoReconnect = true;
            adv.MaxReconnectAttempts = MaxReconnectAttempts;
            adv.GrabFocusOnConnect = true;
            adv.ConnectToAdministerServer = plan.ConnectToConsole;
            // Try keeps a rejected keyboard layout from aborting the whole connection.
            Try(() => adv.KeyBoardLayoutStr = plan.KeyboardLayout);

            dynamic secured = ocx.SecuredSettings3;
            secured.KeyboardHookMode = 1;

            // Gateway transport settings are applied only when a gateway host is given.
            if (plan.GatewayHost.Length > 0)
            {
                dynamic transport = ocx.TransportSettings4;
                transport.GatewayHostname = plan.GatewayHost;
                transport.GatewayUsageMethod = 1;
                transport.GatewayProfileUsageMethod = 1;
                transport.GatewayCredsSource = 4;
                transport.GatewayCredSharing = 1;
            }

            // Each scale factor is written on its own inside Try, so a failure on one still lets
            // the other and the connection go ahead.
            if (_rdp.RawOcx is IMsRdpExtendedSettings extended)
            {
                Try(() => { object value = plan.DesktopScaleFactor; extended.put_Property("DesktopScaleFactor", ref value); });
                Try(() => { object value = plan.DeviceScaleFactor; extended.put_Property("DeviceScaleFactor", ref value); });
            }

            ocx.Connect();
            // The timeout starts only after Connect succeeds; the Connected event stops it.
            _connectTimeout.Start();
        }
        catch (Exception exception) when (exception is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException
                                               or InvalidOperationException)
        {
            // _started is already true here, so a failure while configuring or connecting is
            // reported once and not retried.
            _session.Fail(string.Format(Strings.RdpDisconnected, exception.Message));
        }
    }

    /// <summary>
    /// Runs a setter and ignores COM, binder and argument exceptions; any other exception still
    /// propagates.
    /// </summary>
    private static void Try(Action set)
    {
        try { set(); }
        catch (Exception exception) when (exception is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException
                                              or ArgumentException) { }
    }

    private void ApplySize()
    {
        // Resizing applies only to resizable plans after login.
        if (_disposed || _rdp is null || _plan is not { Resizable: true } || !_loggedIn) return;
        if (!_host.IsVisible || _host.ActualWidth < 1 || _host.ActualHeight < 1) return;
        if (Window.GetWindow(_host) is { WindowState: WindowState.Minimized }) return;

        var (width, height, scale) = DeviceSize();
        // The plan is rebuilt so the same size and scale rules as the first connect apply; if the
        // result matches _applied, no update is sent.
        var desktop = RdpPlan.From(_session.Connection, _session.Credentials, width, height, scale);
        width = desktop.Width;
        height = desktop.Height;
        if (_applied is { } applied && applied.Width == width && applied.Height == height
            && applied.DesktopScale == desktop.DesktopScaleFactor) return;

        // _applied is stored before the call, so a failed update is not retried until the size or
        // scale changes.
        _applied = (width, height, desktop.DesktopScaleFactor);
        Try(() => _rdp.Ocx.UpdateSessionDisplaySettings(
            (uint)width, (uint)height,
            RdpPlan.PhysicalMillimetres(width, desktop.DesktopScaleFactor),
            RdpPlan.PhysicalMillimetres(height, desktop.DesktopScaleFactor),
            0u, desktop.DesktopScaleFactor, desktop.DeviceScaleFactor));
    }

    /// <summary>
    /// Hides the control, fails the session with the timeout message, then disconnects; _timedOut
    /// makes the resulting Disconnected event return early.
    /// </summary>
    private void OnConnectTimeout()
    {
        _connectTimeout.Stop();
        if (_disposed || _rdp is null) return;
        _timedOut = true;
        _rdp.Visible = false;
        _session.Fail(string.Format(Strings.RdpConnectTimeout, ConnectTimeoutSeconds));
        Try(() => _rdp.Ocx.Disconnect());
    }

    private void OnIdle()
    {
        if (_disposed || _rdp is null || _plan is null) return;
        _idle = true;
        Try(() => _rdp.Ocx.Disconnect());
    }

    private void OnDisconnected(int reason)
    {
        _connectTimeout.Stop();
        if (_disposed || _rdp is null || _timedOut) return;

        // A disconnect we caused for idleness ends the session with the idle minutes and clears
        // the flag.
        if (_idle && _plan is { } plan)
        {
            _idle = false;
            _loggedIn = false;
            _rdp.Visible = false;
            _session.Fail(string.Format(Strings.RdpIdle, plan.IdleMinutes));
            return;
        }

        var extended = 0;
        var description = reason.ToString();
        // Each lookup falls back on its own: the extended reason stays 0 and the description stays
        // the numeric reason.
        Try(() => extended = (int)_rdp.Ocx.ExtendedDisconnectReason);
        Try(() => description = (string)_rdp.Ocx.GetErrorDescription((uint)reason, (uint)extended));

        var wasLoggedIn = _loggedIn;
        _loggedIn = false;
        _rdp.Visible = false;
        var detail = string.Format(Strings.RdpDisconnected, RdpDisconnect.Describe(reason, description))
                     + string.Format(Strings.RdpCodes, reason, extended);
        // Checked in order: user-ended gives Disconnected, taken over gives Closed, a session that
        // had logged in gives Closed with details, and anything else is a failure before login.
        if (RdpDisconnect.EndedByUser(reason, extended))
        {
            _session.SetState(SessionState.Disconnected(null));
        }
        else if (RdpDisconnect.TakenOver(extended))
        {
            _session.SetState(SessionState.Closed(Strings.RdpTakenOver
                                              + string.Format(Strings.RdpCodes, reason, extended)));
        }
        else if (wasLoggedIn)
        {
            _session.SetState(SessionState.Closed(detail));
        }
        else
        {
            _session.Fail(detail);
        }
    }

    /// <summary>
    /// Sends the RdpKeys.WinR sequence, then one second later types the clipboard restart command
    /// for the plan's keyboard layout; nothing is sent when typing is null.
    /// </summary>
    public void RestartServerClipboard()
    {
        if (_disposed || !_loggedIn || _plan is null) return;
        if (_rdp?.RawOcx is not IMsRdpClientNonScriptable control) return;

        var typing = RdpKeys.Typing(
            RdpKeys.RestartClipboardCommand,
            RdpKeys.Layout(_plan.KeyboardLayout));
        if (typing is null) return;
        try { RdpKeys.Send(control, RdpKeys.WinR); }
        catch (COMException) { return; }

        // One-shot timer per call; its tick checks again for dispose and logout, since the session
        // may end during the delay.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            if (_disposed || !_loggedIn) return;
            try { RdpKeys.Send(control, typing); }
            catch (COMException) { }
        };
        timer.Start();
    }

    public void FocusSession()
    {
        _host.Focus();
        _rdp?.Focus();
    }

    /// <summary>
    /// Runs once: timers stop first so no tick reaches disposed objects, the control disconnects
    /// only while Connected is nonzero with errors ignored, then the control, panel and host are
    /// disposed.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _resize.Stop();
        _connectTimeout.Stop();
        if (_rdp is not null)
        {
            Try(() =>
            {
                if ((int)_rdp.Ocx.Connected != 0) _rdp.Ocx.Disconnect();
            });
            _rdp.Dispose();
        }
        _panel.Dispose();
        _host.Dispose();
    }
}
#pragma warning restore CA1416
