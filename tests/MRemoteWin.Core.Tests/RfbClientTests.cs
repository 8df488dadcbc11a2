/*
 * Drives RfbClient against a hand-written RFB (VNC) server script over a real loopback TCP pair.
 * The tests check the handshake replies, authentication, the events raised and the pixel buffer
 * filled, plus the keysym mapping in VncKeys. The Link helper hands each server message to Receive
 * in chunks and writes back whatever it returns, so a test reads the client's replies from the
 * server end in protocol order. Running one script at chunk sizes 1, 3 and 7 shows that parsing
 * does not depend on where reads split the stream.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using MRemoteWin;
using MRemoteWin.Core;
using static MRemoteWin.Core.RfbEvent;

namespace MRemoteWin.Core.Tests;

public class RfbClientTests
{
    /// <summary>The test plays the server on one end of a loopback connection; the other end reads in
    /// pieces of at most <c>chunk</c> bytes, hands them to RfbClient and writes its replies back.</summary>
    private sealed class Link : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS pick a free port, which LocalEndpoint then supplies for the connect.
        /// </summary>
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        private readonly TcpClient _clientSocket = new(), _serverSocket;
        private readonly NetworkStream _client, _server;
        private readonly int _chunk;
        public readonly RfbClient Rfb;
        public readonly List<RfbEvent> Events = [];
        public readonly List<byte> Replies = [];

        /// <summary>
        /// Connecting before accepting works because the pending connection waits in the listener's
        /// backlog, so one thread can set up both ends.
        /// </summary>
        public Link(string? password, int chunk = 1 << 16)
        {
            _listener.Start();
            _clientSocket.Connect((IPEndPoint)_listener.LocalEndpoint);
            _serverSocket = _listener.AcceptTcpClient();
            (_client, _server) = (_clientSocket.GetStream(), _serverSocket.GetStream());
            (Rfb, _chunk) = (new RfbClient(password), chunk);
        }

        /// <summary>The server sends; the client takes it all in and answers. Returns the new events.</summary>
        public List<RfbEvent> Send(params byte[][] parts)
        {
            var bytes = parts.SelectMany(p => p).ToArray();
            _server.Write(bytes);
            var buffer = new byte[_chunk];
            var before = Events.Count;
            // One Read may return fewer bytes than asked, so the loop runs until everything
            // written has arrived. Each piece goes to Receive at once, which makes a small chunk
            // test that the client keeps partial messages between calls.
            for (var got = 0; got < bytes.Length;)
            {
                // Capping the read at the remaining count stops the loop from blocking on bytes
                // the server never sent.
                var n = _client.Read(buffer, 0, Math.Min(_chunk, bytes.Length - got));
                got += n;
                var (reply, events) = Rfb.Receive(buffer.AsSpan(0, n));
                _client.Write(reply);
                Replies.AddRange(reply);
                Events.AddRange(events);
            }
            // Only the events raised by this call, counted from the size saved before the loop.
            return Events[before..];
        }

        /// <summary>What the server reads back.</summary>
        public byte[] Read(int count)
        {
            var bytes = new byte[count];
            // ReadExactly blocks until count bytes arrive, so asking for more than the client sent
            // stalls the test.
            _server.ReadExactly(bytes);
            return bytes;
        }

        public void Dispose()
        {
            _clientSocket.Dispose();
            _serverSocket.Dispose();
            _listener.Stop();
        }
    }

    private static byte[] B(params int[] values) => values.Select(v => (byte)v).ToArray();
    private static byte[] Ascii(string text) => Encoding.ASCII.GetBytes(text);
    /// <summary>
    /// Big-endian, as RFB puts integers on the wire: U16(0x1234) gives 0x12 then 0x34, and the byte
    /// casts keep the low 8 bits.
    /// </summary>
    private static byte[] U16(int v) => B(v >> 8, v);
    private static byte[] U32(int v) => B(v >> 24, v >> 16, v >> 8, v);
    /// <summary>
    /// RFB text is a 4-byte length followed by the bytes in the given encoding.
    /// </summary>
    private static byte[] Text(string text, Encoding encoding) => [.. U32(encoding.GetByteCount(text)), .. encoding.GetBytes(text)];
    private static byte[] Rect(int x, int y, int w, int h, int encoding) => [.. U16(x), .. U16(y), .. U16(w), .. U16(h), .. U32(encoding)];
    /// <summary>Pixels as the client's format puts them on the wire: blue, green, red, padding.</summary>
    private static byte[] Px(params uint[] rgb) => rgb.SelectMany(v => B((int)v, (int)(v >> 8), (int)(v >> 16), 0)).ToArray();

    /// <summary>A 16-bit server format, which the client's SetPixelFormat replaces.</summary>
    private static byte[] ServerInit(int w, int h, string name) =>
        [.. U16(w), .. U16(h), 16, 16, 1, 1, 0, 31, 0, 63, 0, 31, 11, 5, 0, 0, 0, 0, .. Text(name, Encoding.UTF8)];

    private static Failed Failure(string message) => new(new RfbFailure(message));

    /// <summary>3.8, no authentication, then a raw 2x2 and two copies of it (one overlapping its source).</summary>
    private static readonly byte[][] Session =
    [
        Ascii("RFB 003.008\n"), B(2, 1, 2), U32(0), ServerInit(4, 4, "büro"),
        [0, 0, .. U16(3), .. Rect(2, 1, 2, 2, 0), .. Px(0x112233, 0x445566, 0x778899, 0xAABBCC),
            .. Rect(0, 0, 2, 1, 1), .. U16(2), .. U16(1), .. Rect(2, 2, 2, 2, 1), .. U16(2), .. U16(1)],
    ];

    /// <summary>
    /// Server messages that follow the session. Type 2 is Bell, type 3 is cut text in Latin-1, and
    /// type 1 is a one-entry colour map that the test expects to raise no event. Last comes an
    /// update whose single rectangle has pseudo-encoding -223, which resizes the desktop to 6x5.
    /// </summary>
    private static readonly byte[][] Extras =
    [
        B(2), [3, 0, 0, 0, .. Text("grüße\n", Encoding.Latin1)], [1, 0, .. U16(0), .. U16(1), 1, 2, 3, 4, 5, 6],
        [0, 0, .. U16(1), .. Rect(0, 0, 6, 5, -223)],
    ];

    [Fact]
    public void HandshakeWithoutAuthenticationThenUpdatesLandInPixels()
    {
        using var link = new Link(null);
        link.Send(Session[0]);
        Assert.Equal(Ascii("RFB 003.008\n"), link.Read(12));
        link.Send(Session[1]);
        Assert.Equal(B(1), link.Read(1)); // None: no password to give
        link.Send(Session[2]);
        Assert.Equal(B(1), link.Read(1)); // ClientInit, shared
        Assert.Equal([new Ready("büro", 4, 4)], link.Send(Session[3]));
        // 20 bytes of SetPixelFormat, 4 + 3×4 bytes of SetEncodings, and a 10-byte
        // FramebufferUpdateRequest.
        var setup = link.Read(20 + 16 + 10);
        // 32 bits per pixel, depth 24, little-endian, true colour, maxima 255 and shifts 16, 8, 0.
        // This puts red in the third byte, which is why Px writes blue first.
        Assert.Equal(B(0, 0, 0, 0, 32, 24, 0, 1, 0, 255, 0, 255, 0, 255, 16, 8, 0), setup[..17]);
        // SetEncodings header with 3 entries (raw 0, CopyRect 1, DesktopSize -223). Their order is
        // not part of the contract, so the next check sorts them.
        Assert.Equal(B(2, 0, 0, 3), setup[20..24]);
        Assert.Equal([-223, 0, 1], setup[24..36].Chunk(4).Select(c => BinaryPrimitives.ReadInt32BigEndian(c)).Order());
        // A non-incremental request for the whole 4x4 desktop.
        Assert.Equal(B(3, 0, 0, 0, 0, 0, 0, 4, 0, 4), setup[36..]);

        Assert.Equal([new Updated(2, 1, 2, 2), new Updated(0, 0, 2, 1), new Updated(2, 2, 2, 2)], link.Send(Session[4]));
        // The raw 2x2 lands at (2,1) and the first copy puts its top row at (0,0). The second
        // copy, from (2,1) to (2,2), must read its source before writing: row 3 gets the original
        // row 2 (0x778899, 0xAABBCC), not the row just copied over it.
        Assert.Equal(new uint[]
        {
            0x112233, 0x445566, 0, 0,
            0, 0, 0x112233, 0x445566,
            0, 0, 0x112233, 0x445566,
            0, 0, 0x778899, 0xAABBCC,
        }, link.Rfb.Pixels);
        Assert.Equal(B(3, 1, 0, 0, 0, 0, 0, 4, 0, 4), link.Read(10)); // from now on, changes only

        Assert.Equal([new Bell(), new RfbEvent.Clipboard("grüße\n"), new Resized(6, 5)], link.Send(Extras));
        // 6 × 5 = 30 pixels after the resize.
        Assert.Equal((6, 5, 30), (link.Rfb.Width, link.Rfb.Height, link.Rfb.Pixels.Length));
        Assert.Equal(B(3, 0, 0, 0, 0, 0, 0, 6, 0, 5), link.Read(10)); // the whole new desktop

        // PointerEvent type 5 with button mask 9. Coordinates are clamped to the 6x5 desktop, so
        // -5 becomes 0 and 99 becomes 4.
        Assert.Equal(B(5, 9, 0, 0, 0, 4), link.Rfb.Pointer(-5, 99, 9));
        // KeyEvent type 4, down flag 1, two padding bytes, then keysym 0xFFBE for F1.
        Assert.Equal(B(4, 1, 0, 0, 0, 0, 0xFF, 0xBE), link.Rfb.Key(VncKeys.Function(1), true));
        // ClientCutText: CR LF becomes LF and the text is Latin-1, with € sent as '?'. The length
        // 4 counts the bytes after conversion: a, LF, 0xFC, '?'.
        Assert.Equal(B(6, 0, 0, 0, 0, 0, 0, 4, 'a', '\n', 0xFC, '?'), link.Rfb.Clipboard("a\r\nü€"));
    }

    [Fact]
    public void VncAuthenticationAnswersTheChallengeAndARefusedPasswordFails()
    {
        // A random challenge, so a response that passes cannot be a fixed value.
        var challenge = RandomNumberGenerator.GetBytes(16);
        using (var link = new Link("s3cret!xyz"))
        {
            link.Send(Ascii("RFB 003.008\n"), B(2, 1, 2));
            Assert.Equal([.. Ascii("RFB 003.008\n"), 2], link.Read(13)); // a password means VNC authentication
            link.Send(challenge);
            // DES under the first 8 password bytes, each byte's bits in reverse order.
            var key = Ascii("s3cret!x").Select(b => Convert.ToByte(new string(Convert.ToString(b, 2).PadLeft(8, '0').Reverse().ToArray()), 2));
            using var des = DES.Create();
            des.Key = key.ToArray();
            Assert.Equal(des.EncryptEcb(challenge, PaddingMode.None), link.Read(16));
            // Security result 0 means success; the client then sends ClientInit with the shared
            // flag 1.
            link.Send(U32(0));
            Assert.Equal(B(1), link.Read(1));
        }

        using (var link = new Link("wrong"))
        {
            // In 3.3 the server picks the security type itself as a 4-byte value (2 is VNC
            // authentication) instead of offering a list. The client's only reply before the
            // response is the version.
            link.Send(Ascii("RFB 003.003\n"), U32(2), challenge);
            Assert.Equal(Ascii("RFB 003.003\n"), link.Read(12));
            // The 16-byte response is read and discarded, since the server refuses anyway.
            link.Read(16);
            Assert.Equal([Failure(Strings.VncPasswordRefused)], link.Send(U32(1))); // 3.3 gives no reason
            // Once failed, the client turns further server input into no events.
            Assert.Empty(link.Send(ServerInit(4, 4, "after")));
        }

        // An empty password gives an all-zero key, which DES refuses: a failure, not an exception.
        using (var link = new Link(""))
            Assert.IsType<Failed>(Assert.Single(link.Send(Ascii("RFB 003.003\n"), U32(2), challenge)));
    }

    [Fact]
    public void ServerFailuresAndOldServersEndAsTheProtocolSays()
    {
        // With zero security types offered in 3.8, a reason string follows and becomes the failure
        // message.
        using (var link = new Link(null))
            Assert.Equal([Failure("Too many security failures")],
                link.Send(Ascii("RFB 003.008\n"), B(0), Text("Too many security failures", Encoding.UTF8)));
        // 3.8 sends a reason after a failed security result, and the client reports that reason
        // rather than its own message.
        using (var link = new Link("pw"))
            Assert.Equal([Failure("Authentication failed")],
                link.Send(Ascii("RFB 003.008\n"), B(1, 2), new byte[16], U32(1), Text("Authentication failed", Encoding.UTF8)));
        using (var link = new Link(null))
        {
            // A version below 3.3 is refused before anything is written back.
            Assert.Equal([Failure(string.Format(Strings.VncUnsupportedVersion, "RFB 002.000"))], link.Send(Ascii("RFB 002.000\n")));
            Assert.Empty(link.Replies);
        }
        // Only VNC authentication is offered and there is no password, so the client fails.
        using (var link = new Link(null))
            Assert.Equal([Failure(Strings.VncPasswordMissing)], link.Send(Ascii("RFB 003.008\n"), B(1, 2)));

        // 3.7 with None: no security result, ClientInit straight away.
        using (var link = new Link(null))
        {
            Assert.Equal([new Ready("", 1, 1)], link.Send(Ascii("RFB 003.007\n"), B(1, 1), ServerInit(1, 1, "")));
            Assert.Equal([.. Ascii("RFB 003.007\n"), 1, 1], link.Read(14));
        }
    }

    [Fact]
    public void DataSplitAtEveryByteGivesTheSameResult()
    {
        byte[][] script = [.. Session, .. Extras];
        using var whole = new Link(null);
        whole.Send(script);
        foreach (var chunk in new[] { 1, 3, 7 })
        {
            using var split = new Link(null, chunk);
            split.Send(script);
            Assert.Equal(whole.Events, split.Events);
            Assert.Equal(whole.Replies, split.Replies);
            Assert.Equal(whole.Rfb.Pixels, split.Rfb.Pixels);
        }
        // The events are Ready, three Updated, Bell, Clipboard and Resized. The count guards
        // against both runs agreeing on nothing.
        Assert.Equal(7, whole.Events.Count);
    }

    [Fact]
    public void KeysymsForCharactersAndFunctionKeys()
    {
        Assert.Equal(0x61u, VncKeys.Character(new Rune('a')));
        Assert.Equal(0x41u, VncKeys.Character(new Rune('A')));
        Assert.Equal(0xE9u, VncKeys.Character(new Rune('é')));
        // Characters outside Latin-1 map to 0x01000000 plus the code point, so Ж (U+0416) becomes
        // 0x01000416. Latin-1 letters keep their code point.
        Assert.Equal(0x01000416u, VncKeys.Character(new Rune('Ж')));
        Assert.Equal(0x0100011Fu, VncKeys.Character(new Rune('ğ')));
        Assert.Equal(0x010020ACu, VncKeys.Character(new Rune('€')));
        Assert.Equal(0x0101F600u, VncKeys.Character(new Rune(0x1F600)));
        // Control characters, including the C1 code 0x85, have no keysym.
        Assert.Null(VncKeys.Character(new Rune('\t')));
        Assert.Null(VncKeys.Character(new Rune(0x85)));
        // Function keys run consecutively from 0xFFBE, so F12 is 0xFFBE + 11 = 0xFFC9 and F24 is
        // 0xFFBE + 23 = 0xFFD5.
        Assert.Equal([0xFFBEu, 0xFFC9u, 0xFFD5u], new[] { 1, 12, 24 }.Select(VncKeys.Function));
    }
}
