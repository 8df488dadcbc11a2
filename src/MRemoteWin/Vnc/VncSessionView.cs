using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MRemoteWin.Core;
using MRemoteWin.Logging;
using MRemoteWin.Views;

namespace MRemoteWin.Vnc;

/// <summary>An RFB 3.8 client hosted in a WPF element.</summary>
/// <remarks>
/// The protocol itself lives in <see cref="RfbClient"/>. This file is frames, input and clipboard.
///
/// Clipboard: text the server sends is put on the local clipboard, and the local clipboard is
/// offered to the server when the session window takes keyboard focus.
/// </remarks>
internal sealed class VncSessionView : ISessionView
{
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(15);

    private const uint ShiftL = 0xFFE1;
    private const uint ControlL = 0xFFE3;
    private const uint AltL = 0xFFE9;
    private const uint SuperL = 0xFFEB;

    /// <summary>Keys whose X keysym is known without consulting the keyboard layout.</summary>
    /// <remarks>Everything else goes through <see cref="VncKeys.Character"/>. Left and right modifiers both send the left keysym.</remarks>
    private static readonly Dictionary<Key, uint> Named = new()
    {
        [Key.Enter] = 0xFF0D,
        [Key.Tab] = 0xFF09,
        [Key.Back] = 0xFF08,
        [Key.Escape] = 0xFF1B,
        [Key.Delete] = 0xFFFF,
        [Key.Insert] = 0xFF63,
        [Key.Home] = 0xFF50,
        [Key.End] = 0xFF57,
        [Key.PageUp] = 0xFF55,
        [Key.PageDown] = 0xFF56,
        [Key.Left] = 0xFF51,
        [Key.Right] = 0xFF53,
        [Key.Up] = 0xFF52,
        [Key.Down] = 0xFF54,
        [Key.LeftShift] = ShiftL,
        [Key.RightShift] = ShiftL,
        [Key.LeftCtrl] = ControlL,
        [Key.RightCtrl] = ControlL,
        [Key.LeftAlt] = AltL,
        [Key.RightAlt] = AltL,
        [Key.LWin] = SuperL,
        [Key.RWin] = SuperL,
        [Key.Apps] = 0xFF67,
        [Key.Snapshot] = 0xFF61,
    };

    private readonly Session _session;
    /// <summary>
    /// Focusable lets the surface take keyboard input for the session. ClipToBounds keeps the image
    /// inside the tab.
    /// </summary>
    private readonly Surface _root = new()
    {
        Background = Brushes.Black,
        Focusable = true,
        FocusVisualStyle = null,
        ClipToBounds = true,
    };
    private readonly Image _image = new()
    {
        Stretch = Stretch.Uniform,
        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
        VerticalAlignment = System.Windows.VerticalAlignment.Center,
    };
    private readonly RfbClient _client;
    private readonly CancellationTokenSource _cancel = new();
    /// <summary>
    /// This maps each key whose press was sent to the keysym it sent. The release then sends that
    /// same keysym, even if the modifiers changed in between.
    /// </summary>
    private readonly Dictionary<Key, uint> _pressed = [];

    private WriteableBitmap? _bitmap;
    private TcpClient? _tcp;
    private NetworkStream? _stream;
    /// <summary>
    /// This is the held-button mask: left 1, middle 2, right 4. Wheel bits are never stored here;
    /// they are added to one event only.
    /// </summary>
    private byte _buttons;
    /// <summary>
    /// This holds wheel delta not yet worth a whole notch, so fine-grained wheels still scroll once
    /// their deltas add up to 120.
    /// </summary>
    private int _wheel;
    /// <summary>
    /// This is the last text exchanged in either direction. It keeps text received from the server
    /// from being offered straight back to it.
    /// </summary>
    private string? _lastClipboard;
    private bool _connected;
    private bool _ended;
    private bool _disposed;

    /// <summary>
    /// This Grid has an automation peer, so the name set on it is exposed to UI Automation.
    /// </summary>
    private sealed class Surface : Grid
    {
        protected override AutomationPeer OnCreateAutomationPeer() => new FrameworkElementAutomationPeer(this);
    }

    public VncSessionView(Session session)
    {
        _session = session;

        // An empty password is passed on as no password.
        var typed = session.Credentials.Password;
        _client = new RfbClient(typed.Length == 0 ? null : typed);

        RenderOptions.SetBitmapScalingMode(_image, BitmapScalingMode.HighQuality);

        AutomationProperties.SetName(_root, "VNC " + session.Title);
        _root.Children.Add(_image);

        _root.MouseDown += OnMouseDown;
        _root.MouseUp += OnMouseUp;
        _root.MouseMove += (_, e) => SendPointer(e.GetPosition(_image));
        _root.MouseWheel += OnMouseWheel;
        _root.PreviewKeyDown += OnKeyDown;
        _root.PreviewKeyUp += OnKeyUp;
        _root.PreviewTextInput += OnTextInput;
        _root.GotKeyboardFocus += (_, _) => OfferClipboard();
        _root.LostKeyboardFocus += (_, _) => ReleaseAll();
    }

    public FrameworkElement Element => _root;

    /// <summary>
    /// Fire and forget: StartAsync reports every failure through the session itself.
    /// </summary>
    public void Connect() => _ = StartAsync();

    private async Task StartAsync()
    {
        var c = _session.Connection;

        if (ConnectionValidation.Error(c) is { } problem)
        {
            _session.Fail(problem);
            return;
        }

        var host = c.Host.Trim();
        if (host.Length == 0)
        {
            _session.Fail(Strings.TelnetBadHost);
            return;
        }

        // The client is stored before connecting so that Dispose can close a pending connect,
        // which then ends in ObjectDisposedException.
        var tcp = new TcpClient { NoDelay = true };
        _tcp = tcp;

        try
        {
            // The linked token is cancelled either by Dispose or after 15 s, whichever comes
            // first.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_cancel.Token);
            timeout.CancelAfter(ConnectTimeout);
            await tcp.ConnectAsync(host, c.Port, timeout.Token);
        }
        catch (OperationCanceledException)
        {
            // Dispose cancels this token to interrupt the read loop. That is not a failure.
            if (!_disposed) End(Strings.TelnetTimeout);
            return;
        }
        catch (SocketException e)
        {
            End(e.SocketErrorCode switch
            {
                SocketError.ConnectionRefused => Strings.TelnetRefused,
                SocketError.TimedOut => Strings.TelnetTimeout,
                SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData => Strings.TelnetDns,
                _ => e.Message,
            });
            return;
        }
        catch (ObjectDisposedException)
        {
            return; // closed before it finished connecting
        }

        // Dispose or End may have run during the await.
        if (_disposed || _ended) return; // tab closed while connecting

        try
        {
            tcp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
            // TcpKeepAliveTime is in seconds: probes start after 30 s of idle time.
            tcp.Client.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, 30);
        }
        catch (SocketException)
        {
            // Keepalive is an optimisation, not a requirement.
        }

        _stream = tcp.GetStream();
        await ReadAsync(_stream);
    }

    private async Task ReadAsync(NetworkStream stream)
    {
        // The 1 MiB buffer is reused for every read. Each chunk goes to the client as soon as it
        // arrives.
        var buffer = new byte[1 << 20];

        while (true)
        {
            int read;
            string? error = null;
            try
            {
                read = await stream.ReadAsync(buffer, _cancel.Token);
            }
            catch (Exception e) when (e is IOException or ObjectDisposedException or OperationCanceledException)
            {
                // Dispose cancels the read to unblock a dead server. By the time the catch runs,
                // _disposed is set, which stops End treating the close as a failure.
                // A reset or other I/O error while up is a failure, not the server closing the session.
                read = 0;
                if (e is IOException) error = e.Message;
            }

            // After Dispose or End, nothing more is reported, whatever the read returned.
            if (_disposed || _ended) return;

            if (read == 0)
            {
                // A null error means the server closed the connection cleanly. End then closes the
                // tab if the session had been up.
                End(error);
                return;
            }

            Received(buffer.AsSpan(0, read));
        }
    }

    private void Received(ReadOnlySpan<byte> data)
    {
        var (reply, events) = _client.Receive(data);

        // The reply goes out before the events are handled, so it is sent even when the batch ends
        // in Failed.
        Write(reply);

        // All update rectangles in one chunk are merged into a single blit at the end.
        Int32Rect? dirty = null;

        foreach (var e in events)
        {
            switch (e)
            {
                case RfbEvent.Ready ready:
                    // The session is marked connected first, because input and clipboard are
                    // ignored until this flag is set.
                    _connected = true;
                    _session.SetState(SessionState.Connected);
                    AppLog.Store.Add(LogLevel.Info, LogSource.Vnc,
                        string.Format(Strings.VncDesktop, ready.Name, ready.Width, ready.Height),
                        _session.Connection.Id, _session.Connection.Name);
                    NewBitmap();
                    dirty = new Int32Rect(0, 0, _client.Width, _client.Height);
                    break;

                case RfbEvent.Resized:
                    // A WriteableBitmap has a fixed size, so a resize replaces it and redraws the
                    // whole frame.
                    NewBitmap();
                    dirty = new Int32Rect(0, 0, _client.Width, _client.Height);
                    break;

                case RfbEvent.Updated u:
                    dirty = Union(dirty, new Int32Rect(u.X, u.Y, u.Width, u.Height));
                    break;

                case RfbEvent.Bell:
                    System.Media.SystemSounds.Beep.Play();
                    break;

                case RfbEvent.Clipboard c:
                    // The text is remembered so that the next focus does not offer the same text
                    // back to the server.
                    _lastClipboard = c.Text;
                    try { System.Windows.Clipboard.SetText(c.Text); }
                    catch (COMException)
                    {
                        // Another process holds the clipboard open right now.
                    }
                    break;

                case RfbEvent.Failed f:
                    // This returns at once: later events in the batch and the pending blit are
                    // dropped.
                    End(f.Failure.Message, false);
                    return;
            }
        }

        if (dirty is { } rect) Blit(rect);
    }

    /// <summary>
    /// Bounding box of both rectangles. Example: (0,0,10,10) and (20,5,5,10) give (0,0,25,15).
    /// </summary>
    private static Int32Rect Union(Int32Rect? a, Int32Rect b)
    {
        if (a is not { } r) return b;
        var x = Math.Min(r.X, b.X);
        var y = Math.Min(r.Y, b.Y);
        return new Int32Rect(x, y, Math.Max(r.X + r.Width, b.X + b.Width) - x, Math.Max(r.Y + r.Height, b.Y + b.Height) - y);
    }

    private void NewBitmap()
    {
        // Bgr32 uses 4 bytes per pixel. At 96 dpi, one pixel is one device-independent unit.
        _bitmap = new WriteableBitmap(_client.Width, _client.Height, 96, 96, PixelFormats.Bgr32, null);
        _image.Source = _bitmap;
    }

    private void Blit(Int32Rect rect)
    {
        if (_bitmap is null || rect.Width <= 0 || rect.Height <= 0) return;

        var pixels = _client.Pixels;
        // The array is pinned so the address stays valid while WritePixels copies from it.
        var pin = GCHandle.Alloc(pixels, GCHandleType.Pinned);

        try
        {
            // This is the byte offset of the rectangle's top-left pixel. Example: (10,2) on an
            // 800-wide desktop gives (2*800+10)*4 = 6440. The stride is one full desktop row.
            var offset = (rect.Y * _client.Width + rect.X) * 4;
            var address = pin.AddrOfPinnedObject() + offset;
            _bitmap.WritePixels(rect, address, pixels.Length * 4 - offset, _client.Width * 4);
        }
        finally
        {
            pin.Free();
        }
    }

    private void Write(byte[] bytes)
    {
        // Nothing is sent before the stream exists or after End.
        if (bytes.Length == 0 || _stream is not { } stream || _ended) return;

        try
        {
            stream.Write(bytes);
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException)
        {
            // The read loop sees the same thing and reports it once.
        }
    }

    private void End(string? reason, bool closeTab = true)
    {
        // A session ends only once, and after Dispose nothing is reported at all.
        if (_ended || _disposed) return;

        _ended = true;
        var wasConnected = _connected;
        _connected = false;

        // The socket is closed before the session state changes.
        CloseSocket();

        // No reason and we were up: the server closed the session. Close the tab like any other.
        if (wasConnected && closeTab && reason is null)
            _session.SetState(SessionState.Disconnected(null));
        else
            _session.Fail(reason ?? Strings.LogClosed);
    }

    private void SendPointer(Point p, byte extra = 0)
    {
        if (!_connected || _image.ActualWidth <= 0 || _client.Width == 0) return;

        // The image is letterboxed into itself at Uniform; map the point onto the desktop.
        var scale = _image.ActualWidth / _client.Width;
        // extra adds a wheel bit to this one event only; _buttons is never changed by it.
        Write(_client.Pointer((int)(p.X / scale), (int)(p.Y / scale), (byte)(_buttons | extra)));
    }

    private static byte Bit(MouseButton button) => button switch
    {
        MouseButton.Left => 1,
        MouseButton.Middle => 2,
        MouseButton.Right => 4,
        _ => 0,
    };

    private void OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Clicking focuses the session so keys go to the server. Capturing the mouse makes a
        // release outside the tab still arrive.
        _root.Focus();
        Keyboard.Focus(_root);
        _root.CaptureMouse();
        _buttons |= Bit(e.ChangedButton);
        SendPointer(e.GetPosition(_image));
        e.Handled = true;
    }

    private void OnMouseUp(object sender, MouseButtonEventArgs e)
    {
        _buttons &= (byte)~Bit(e.ChangedButton);
        SendPointer(e.GetPosition(_image));
        // Capture is released only when no button is left held.
        if (_buttons == 0) _root.ReleaseMouseCapture();
        e.Handled = true;
    }

    /// <summary>One wheel notch (120) is one click press in the button-mask encoding.</summary>
    private void OnMouseWheel(object sender, MouseWheelEventArgs e)
    {
        var p = e.GetPosition(_image);
        _wheel += e.Delta;

        // Example: a delta of 240 sends two press-and-release pairs. A delta of 60 is kept until
        // more arrives. 0x08 is the bit for up, 0x10 for down.
        while (Math.Abs(_wheel) >= 120)
        {
            SendPointer(p, _wheel > 0 ? (byte)0x08 : (byte)0x10);
            SendPointer(p);
            _wheel -= Math.Sign(_wheel) * 120;
        }

        e.Handled = true;
    }

    private static uint? KeysymFor(Key key)
    {
        if (Named.TryGetValue(key, out var ks)) return ks;
        // F1 maps to 1 and F24 to 24; Key.F1 through Key.F24 are contiguous.
        if (key is >= Key.F1 and <= Key.F24) return VncKeys.Function((int)key - (int)Key.F1 + 1);
        return null;
    }

    private static bool Down(Key key) => Keyboard.IsKeyDown(key);

    private static bool CtrlDown => Down(Key.LeftCtrl) || Down(Key.RightCtrl);
    private static bool AltDown => Down(Key.LeftAlt) || Down(Key.RightAlt);

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (!_connected) return;

        // WPF reports Alt combinations as Key.System.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;

        if (KeysymFor(key) is { } specific)
        {
            _pressed[key] = specific;
            Write(_client.Key(specific, true));
            e.Handled = true;
            return;
        }

        // With Ctrl or Alt held (both is AltGr), letters and digits do not arrive as text, so they are sent by key.
        if (CtrlDown != AltDown)
        {
            // Letters are sent as lower case. The modifier's own press went to the server earlier,
            // so the server sees the combination.
            uint? collapsed = key switch
            {
                >= Key.A and <= Key.Z => 'a' + (uint)(key - Key.A),
                >= Key.D0 and <= Key.D9 => '0' + (uint)(key - Key.D0),
                _ => null,
            };

            if (collapsed is { } code)
            {
                _pressed[key] = code;
                Write(_client.Key(code, true));
                e.Handled = true;
            }
        }
    }

    private void OnKeyUp(object sender, KeyEventArgs e)
    {
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // Only keys whose press was sent get a release. Handled is set only while connected, so
        // keys pass through otherwise.
        if (_pressed.Remove(key, out var code)) Write(_client.Key(code, false));
        e.Handled = _connected;
    }

    /// <summary>IME, dead keys and compose sequences. The layout does not know these.</summary>
    private void OnTextInput(object sender, TextCompositionEventArgs e)
    {
        if (!_connected) return;

        // Ctrl+Alt means AltGr on Windows, which is how layouts like German reach @ \ | } { ] [.
        // Those characters have no key of their own and only ever arrive here.
        var altGr = CtrlDown && AltDown;

        foreach (var rune in e.Text.EnumerateRunes())
        {
            if (VncKeys.Character(rune) is not { } code) continue;

            // Control and Alt are lifted around the character so the server sees the plain
            // character rather than Ctrl+Alt plus it. They are pressed again afterwards because
            // they are still held locally.
            if (altGr)
            {
                Write(_client.Key(ControlL, false));
                Write(_client.Key(AltL, false));
            }

            Write(_client.Key(code, true));
            Write(_client.Key(code, false));

            if (altGr)
            {
                Write(_client.Key(ControlL, true));
                Write(_client.Key(AltL, true));
            }
        }

        e.Handled = true;
    }

    private void ReleaseAll()
    {
        // This runs on focus loss and on Dispose, so the server is not left holding keys whose
        // releases would go elsewhere.
        foreach (var ks in _pressed.Values) Write(_client.Key(ks, false));
        _pressed.Clear();
    }

    /// <summary>Offer the desktop our clipboard when the session window takes focus.</summary>
    /// <remarks>
    /// Remote-to-local arrives already, whatever we offer here.
    /// </remarks>
    private void OfferClipboard()
    {
        if (!_connected) return;

        try
        {
            if (!System.Windows.Clipboard.ContainsText()) return;

            var text = System.Windows.Clipboard.GetText();
            // Nothing is sent when the clipboard still holds the text last exchanged.
            if (text == _lastClipboard) return;

            _lastClipboard = text;
            Write(_client.Clipboard(text));
        }
        catch (COMException)
        {
            // The clipboard was busy. Offering again on the next activation is good enough.
        }
    }

    private void CloseSocket()
    {
        _stream?.Dispose();
        _stream = null;

        _tcp?.Dispose();
        _tcp = null;
    }

    public void FocusSession()
    {
        _root.Focus();
        Keyboard.Focus(_root);
    }

    public void Dispose()
    {
        if (_disposed) return;
        // The flag is set before cancelling, so the catch blocks that the cancel wakes already see
        // it.
        _disposed = true;

        ReleaseAll();
        // Cancelling wakes both a pending connect and a pending read.
        _cancel.Cancel();
        CloseSocket();
    }
}
