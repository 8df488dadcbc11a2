/*
 * Hosts the Remote Desktop ActiveX control in a Windows Forms AxHost and turns its COM events into
 * .NET events. AvailableClassId picks the first listed class id registered on the machine, and the
 * caller passes it to the constructor. When AxHost asks for a sink, CreateSink connects an
 * RdpEventSink to the control's IMsTscAxEvents interface. Each sink method forwards to an internal
 * Raise method that invokes the matching event, and DetachSink breaks that connection again.
 */
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace MRemoteWin.Rdp;

public sealed class RdpClientHost : AxHost
{
    // Class ids of the Remote Desktop control, tried in this order.
    internal static readonly string[] ClassIds =
    [
        "1df7c823-b2d4-4b54-975a-f2ac5d7cf8b8",
        "a0c63c30-f08d-4ab4-907c-34905d770c7d",
        "8b918b82-7985-4c24-89df-c33ad2bbfbcd",
    ];

    /// <summary>
    /// Holds the event connection made in CreateSink; it is null before that, after DetachSink, or
    /// when connecting failed.
    /// </summary>
    private ConnectionPointCookie? _cookie;

    public RdpClientHost(string clsid) : base(clsid)
    {
    }

    // The first class id registered on this machine, or null.
    public static string? AvailableClassId() =>
        ClassIds.FirstOrDefault(id =>
        {
            // A class counts as registered when HKCR\CLSID\{id}\InprocServer32 exists; the key is
            // only probed and is disposed at once.
            using var key = Registry.ClassesRoot.OpenSubKey(@"CLSID\{" + id + @"}\InprocServer32");
            return key is not null;
        });

    /// <summary>
    /// Late-bound access to the control's properties and methods; throws instead of returning null
    /// when the control is not created yet.
    /// </summary>
    public dynamic Ocx => GetOcx() ?? throw new InvalidOperationException("RDP control not created");

    // The raw ActiveX control, or null before it is created.
    public object? RawOcx => GetOcx();

    public event Action? Connected;
    public event Action? LoginComplete;
    public event Action<int>? Disconnected;
    public event Action<int>? LogonError;
    public event Action<int>? FatalError;
    public event Action? IdleTimeout;
    public event Action<int>? AutoReconnecting;
    public event Action? AutoReconnected;

    internal void RaiseConnected() => Connected?.Invoke();
    internal void RaiseLoginComplete() => LoginComplete?.Invoke();
    internal void RaiseDisconnected(int reason) => Disconnected?.Invoke(reason);
    internal void RaiseLogonError(int error) => LogonError?.Invoke(error);
    internal void RaiseFatalError(int error) => FatalError?.Invoke(error);
    internal void RaiseIdleTimeout() => IdleTimeout?.Invoke();
    internal void RaiseAutoReconnecting(int attempt) => AutoReconnecting?.Invoke(attempt);
    internal void RaiseAutoReconnected() => AutoReconnected?.Invoke();

    protected override void CreateSink()
    {
        try
        {
            // If connecting the sink throws, the cookie stays null and the control runs without
            // raising any of these events.
            _cookie = new ConnectionPointCookie(GetOcx()!, new RdpEventSink(this), typeof(IMsTscAxEvents));
        }
        catch (Exception)
        {
            _cookie = null;
        }
    }

    protected override void DetachSink()
    {
        _cookie?.Disconnect();
        _cookie = null;
    }
}

/// <summary>
/// With no class interface generated, COM sees this object only through IMsTscAxEvents.
/// </summary>
[ComVisible(true)]
[ClassInterface(ClassInterfaceType.None)]
public sealed class RdpEventSink(RdpClientHost host) : IMsTscAxEvents
{
    private readonly RdpClientHost _host = host;

    /// <summary>
    /// OnConnecting and OnRequestLeaveFullScreen are accepted but raise nothing.
    /// </summary>
    public void OnConnecting() { }
    public void OnConnected() => _host.RaiseConnected();
    public void OnLoginComplete() => _host.RaiseLoginComplete();
    public void OnDisconnected(int discReason) => _host.RaiseDisconnected(discReason);
    public void OnRequestLeaveFullScreen() { }
    public void OnFatalError(int errorCode) => _host.RaiseFatalError(errorCode);
    public void OnIdleTimeoutNotification() => _host.RaiseIdleTimeout();
    public void OnLogonError(int lError) => _host.RaiseLogonError(lError);
    public void OnAutoReconnected() => _host.RaiseAutoReconnected();
    /// <summary>
    /// Only the attempt count is passed on; the reason, network flag and maximum are dropped.
    /// </summary>
    public void OnAutoReconnecting2(int disconnectReason, bool networkAvailable, int attemptCount, int maxAttemptCount)
        => _host.RaiseAutoReconnecting(attemptCount);
}
