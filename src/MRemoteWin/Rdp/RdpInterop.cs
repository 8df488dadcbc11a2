using System.Runtime.InteropServices;

namespace MRemoteWin.Rdp;

// The Remote Desktop control's (mstscax.dll) COM interfaces the program calls, declared by hand
// from its type library instead of an imported interop assembly.

/// <summary>
/// The control's event dispinterface. Events arrive through IDispatch by dispatch id, so only the
/// events <see cref="RdpEventSink"/> handles are declared; the others find no member and are dropped.
/// </summary>
[ComImport]
[Guid("336D5562-EFA8-482E-8CB3-C5C0FC7A7DB6")]
[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
public interface IMsTscAxEvents
{
    /// <summary>
    /// Dispatch ids must match the control's type library. A wrong id delivers an event to the
    /// wrong method or drops it. The gaps in the numbering are events left undeclared.
    /// </summary>
    [DispId(1)] void OnConnecting();
    [DispId(2)] void OnConnected();
    [DispId(3)] void OnLoginComplete();
    [DispId(4)] void OnDisconnected(int discReason);
    [DispId(9)] void OnRequestLeaveFullScreen();
    [DispId(10)] void OnFatalError(int errorCode);
    [DispId(13)] void OnIdleTimeoutNotification();
    [DispId(22)] void OnLogonError(int lError);
    [DispId(33)] void OnAutoReconnected();
    [DispId(34)] void OnAutoReconnecting2(int disconnectReason, bool networkAvailable, int attemptCount, int maxAttemptCount);
}

/// <summary>
/// The control's members that scripts may not reach. A vtable interface: every slot up to
/// <see cref="SendKeys"/> is declared in the control's order, IMsTscNonScriptable's first.
/// </summary>
[ComImport]
[Guid("2F079C4C-87B2-4AFD-97AB-20CDB43038AE")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IMsRdpClientNonScriptable
{
    /// <summary>
    /// Vtable methods bind by position, not name, so none of these may be reordered or removed.
    /// Each property accessor is its own put_/get_ slot.
    /// </summary>
    void put_ClearTextPassword([MarshalAs(UnmanagedType.BStr)] string rhs);
    void put_PortablePassword([MarshalAs(UnmanagedType.BStr)] string pPortablePass);
    [return: MarshalAs(UnmanagedType.BStr)] string get_PortablePassword();
    void put_PortableSalt([MarshalAs(UnmanagedType.BStr)] string pPortableSalt);
    [return: MarshalAs(UnmanagedType.BStr)] string get_PortableSalt();
    void put_BinaryPassword([MarshalAs(UnmanagedType.BStr)] string pBinaryPassword);
    [return: MarshalAs(UnmanagedType.BStr)] string get_BinaryPassword();
    void put_BinarySalt([MarshalAs(UnmanagedType.BStr)] string pSalt);
    [return: MarshalAs(UnmanagedType.BStr)] string get_BinarySalt();
    void ResetPassword();

    /// <summary>
    /// Holds its slot so that SendKeys lands on the right vtable entry.
    /// </summary>
    void NotifyRedirectDeviceChange(nuint wParam, nint lParam);

    /// <summary>Sends <paramref name="numKeys"/> scancodes; each key-up flag is a VARIANT_BOOL
    /// (-1 up, 0 down).</summary>
    void SendKeys(int numKeys,
        [MarshalAs(UnmanagedType.LPArray)] short[] pbArrayKeyUp,
        [MarshalAs(UnmanagedType.LPArray)] int[] plKeyData);
}

/// <summary>Named settings of the control that have no property of their own (DesktopScaleFactor...).</summary>
[ComImport]
[Guid("302D8188-0052-4807-806A-362B628F9AC5")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IMsRdpExtendedSettings
{
    /// <summary>
    /// The value travels as a VARIANT by reference, so callers box it into an object local first.
    /// </summary>
    void put_Property([MarshalAs(UnmanagedType.BStr)] string bstrPropertyName, [In] ref object pValue);
    object get_Property([MarshalAs(UnmanagedType.BStr)] string bstrPropertyName);
}
