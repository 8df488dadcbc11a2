using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using MRemoteWin;

namespace MRemoteWin.Core;

/// <summary>
/// The client side of RFB (3.8, and 3.3/3.7 servers) with no socket of its own: the caller hands it
/// whatever bytes the server sent, in pieces of any size, and writes back the reply bytes it returns.
/// Security None or VNC authentication; the desktop is kept as 32-bit BGR values (Raw, CopyRect and
/// DesktopSize encodings). Pointer, Key and Clipboard only build their messages.
/// </summary>
public sealed class RfbClient
{
    private const byte SecurityNone = 1;
    private const byte SecurityVnc = 2;
    private const int EncodingRaw = 0;
    private const int EncodingCopyRect = 1;
    private const int EncodingDesktopSize = -223;

    /// <summary>
    /// Stages run in this order through the handshake. Message, Rectangle and RawRows then repeat
    /// for each update. Failed is final.
    /// </summary>
    private enum Stage { Version, SecurityType, SecurityTypes, Challenge, SecurityResult, ServerInit, Message, Rectangle, RawRows, Failed }

    private readonly string? _password;
    /// <summary>
    /// Unread server bytes live between _start and _end. Whatever a Step could not use yet stays
    /// there for the next Receive.
    /// </summary>
    private byte[] _buffer = new byte[4096];
    private int _start, _end;
    private Stage _stage = Stage.Version;
    private int _minor;
    private bool _vncAuth;
    /// <summary>
    /// Rectangles still to come in the current FramebufferUpdate.
    /// </summary>
    private int _rectangles;
    /// <summary>
    /// The Raw rectangle being filled in. _row counts the rows already copied.
    /// </summary>
    private int _x, _y, _width, _height, _row;
    /// <summary>
    /// Set by a DesktopSize rectangle so the next update request asks for the whole desktop.
    /// </summary>
    private bool _resized;

    /// <param name="password">For VNC authentication; null when the connection has none.</param>
    public RfbClient(string? password) => _password = password;

    public int Width { get; private set; }
    public int Height { get; private set; }

    /// <summary>The desktop, row by row, each pixel 0x00RRGGBB (in memory: blue, green, red, unused).</summary>
    public uint[] Pixels { get; private set; } = [];

    /// <summary>Takes the next bytes from the server; returns what to send back and what happened.</summary>
    public (byte[] Reply, IReadOnlyList<RfbEvent> Events) Receive(ReadOnlySpan<byte> data)
    {
        // After a failure, input is dropped and nothing is sent back.
        if (_stage == Stage.Failed) return ([], []);
        Append(data);
        var reply = new MemoryStream();
        var events = new List<RfbEvent>();
        // Runs as many steps as the buffered bytes allow, so several messages in one piece are all
        // handled in a single call.
        while (_stage != Stage.Failed && Step(reply, events)) { }
        return (reply.ToArray(), events);
    }

    /// <summary>PointerEvent: the button mask (1 left, 2 middle, 4 right, 8/16 wheel) at a desktop point.</summary>
    public byte[] Pointer(int x, int y, byte buttons)
    {
        var message = new byte[6];
        message[0] = 5;
        message[1] = buttons;
        // Math.Max keeps the upper bound at 0 before ServerInit, when Width is still 0. Without it
        // the clamp would get a bound of -1.
        BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(2), (ushort)Math.Clamp(x, 0, Math.Max(0, Width - 1)));
        BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(4), (ushort)Math.Clamp(y, 0, Math.Max(0, Height - 1)));
        return message;
    }

    /// <summary>KeyEvent: an X keysym pressed or released.</summary>
    public byte[] Key(uint keysym, bool down)
    {
        var message = new byte[8];
        message[0] = 4;
        // Bytes 2 and 3 are padding and stay zero.
        message[1] = down ? (byte)1 : (byte)0;
        BinaryPrimitives.WriteUInt32BigEndian(message.AsSpan(4), keysym);
        return message;
    }

    /// <summary>ClientCutText: RFB's clipboard is Latin-1 with bare line feeds.</summary>
    public byte[] Clipboard(string text)
    {
        // Every CR LF becomes LF before encoding, as the protocol expects.
        var bytes = Encoding.Latin1.GetBytes(text.Replace("\r\n", "\n"));
        var message = new byte[8 + bytes.Length];
        message[0] = 6;
        // Bytes 1 to 3 are padding; the length is big-endian at offset 4.
        BinaryPrimitives.WriteUInt32BigEndian(message.AsSpan(4), (uint)bytes.Length);
        bytes.CopyTo(message, 8);
        return message;
    }

    private ReadOnlySpan<byte> Data => _buffer.AsSpan(_start, _end - _start);
    private bool Has(int count) => _end - _start >= count;
    private int U16(int at) => BinaryPrimitives.ReadUInt16BigEndian(Data[at..]);
    /// <summary>
    /// Returned as long so every 32-bit value stays non-negative here.
    /// </summary>
    private long U32(int at) => BinaryPrimitives.ReadUInt32BigEndian(Data[at..]);

    private void Append(ReadOnlySpan<byte> data)
    {
        var live = _end - _start;
        // Grows to at least double the old size, so a run of small pieces does not resize every
        // time.
        if (_buffer.Length < live + data.Length) Array.Resize(ref _buffer, Math.Max(_buffer.Length * 2, live + data.Length));
        // Moves the unread bytes to the front, so every offset read through Data starts at 0.
        Array.Copy(_buffer, _start, _buffer, 0, live);
        (_start, _end) = (0, live);
        data.CopyTo(_buffer.AsSpan(_end));
        _end += data.Length;
    }

    /// <summary>Handles one piece of the protocol if all of it is there; false when it has to wait.</summary>
    private bool Step(MemoryStream reply, List<RfbEvent> events)
    {
        switch (_stage)
        {
            case Stage.Version:
            {
                // A version message is exactly 12 bytes, "RFB xxx.yyy" and a line feed.
                if (!Has(12)) return false;
                var text = Encoding.ASCII.GetString(Data[..12]);
                if (!text.StartsWith("RFB ", StringComparison.Ordinal) || text[7] != '.' || text[11] != '\n'
                    || !int.TryParse(text.AsSpan(4, 3), out var major) || !int.TryParse(text.AsSpan(8, 3), out var minor)
                    || major < 3 || major == 3 && minor < 3)
                    return Fail(events, string.Format(Strings.VncUnsupportedVersion, text.TrimEnd('\n')));
                // The highest version both speak; 3.5 and other odd minors are 3.3 by the protocol's rule.
                _minor = major > 3 || minor >= 8 ? 8 : minor == 7 ? 7 : 3;
                reply.Write(Encoding.ASCII.GetBytes($"RFB 003.00{_minor}\n"));
                Consume(12);
                // A 3.3 server names one security type; 3.7 and later send a list to choose from.
                _stage = _minor == 3 ? Stage.SecurityType : Stage.SecurityTypes;
                return true;
            }
            case Stage.SecurityType:
            {
                // 3.3: the server decides, as a 32-bit number.
                if (!Has(4)) return false;
                var type = U32(0);
                // Type 0 means the server refuses, with a reason at offset 4. Nothing is consumed,
                // because the reason must be read in full first.
                if (type == 0) return ServerRefused(4, events);
                Consume(4);
                // The value is checked before the cast, so the cast below only ever sees 1 or 2.
                if (type is not (SecurityNone or SecurityVnc)) return Fail(events, string.Format(Strings.VncNoSecurity, type));
                return Secure((byte)type, reply, events);
            }
            case Stage.SecurityTypes:
            {
                if (!Has(1)) return false;
                int count = Data[0];
                // An empty list means refusal, with the reason at offset 1.
                if (count == 0) return ServerRefused(1, events);
                // Nothing is consumed until the whole list is here, so a partial list is read
                // again from its count next time.
                if (!Has(1 + count)) return false;
                var offered = Data.Slice(1, count).ToArray();
                Consume(1 + count);
                // A saved password means the server wants one; otherwise no authentication is tried first.
                byte chosen = _password is not null && offered.Contains(SecurityVnc) ? SecurityVnc
                    : offered.Contains(SecurityNone) ? SecurityNone
                    : offered.Contains(SecurityVnc) ? SecurityVnc : (byte)0;
                if (chosen == 0) return Fail(events, string.Format(Strings.VncNoSecurity, string.Join(", ", offered)));
                // Reached only when VNC is the only type offered and no password was given.
                if (chosen == SecurityVnc && _password is null) return Fail(events, Strings.VncPasswordMissing);
                // From 3.7 on, the client answers with the type it chose.
                reply.WriteByte(chosen);
                return Secure(chosen, reply, events);
            }
            case Stage.Challenge:
                // The challenge is 16 bytes, and the reply is the same 16 bytes encrypted.
                if (!Has(16)) return false;
                // DES refuses a weak key, such as the all-zero one an empty password gives.
                try { reply.Write(Encrypt(Data[..16])); }
                catch (CryptographicException e) { return Fail(events, e.Message); }
                Consume(16);
                _stage = Stage.SecurityResult;
                return true;
            case Stage.SecurityResult:
            {
                if (!Has(4)) return false;
                // A result of 0 means the security handshake passed.
                if (U32(0) == 0)
                {
                    Consume(4);
                    return ClientInit(reply);
                }
                // Only 3.8 says why.
                if (_minor == 8) return ServerRefused(4, events, _vncAuth);
                return Fail(events, _vncAuth ? Strings.VncPasswordRefused : Strings.VncServerRefused);
            }
            case Stage.ServerInit:
            {
                if (!Has(24)) return false;
                // The 24-byte header holds width, height, a 16-byte pixel format and, at offset
                // 20, the length of the name that follows.
                var length = U32(20);
                if (!Has(24 + (int)length)) return false;
                Width = U16(0);
                Height = U16(2);
                Pixels = new uint[Width * Height];
                var name = Encoding.UTF8.GetString(Data.Slice(24, (int)length));
                Consume(24 + (int)length);
                // The pixel format must go out before the first update request. Only then does
                // every pixel arrive in the layout RawRows copies directly. The first request is
                // not incremental, so it covers the whole desktop.
                reply.Write(SetPixelFormat);
                reply.Write(SetEncodings);
                reply.Write(UpdateRequest(false));
                events.Add(new RfbEvent.Ready(name, Width, Height));
                _stage = Stage.Message;
                return true;
            }
            case Stage.Message:
                return Message(reply, events);
            case Stage.Rectangle:
                return Rectangle(reply, events);
            case Stage.RawRows:
            {
                var rowBytes = _width * 4;
                // Copies only complete rows and leaves a partial row buffered. For example, at
                // width 100 a row is 400 bytes; with 1000 bytes buffered and 5 rows left, 2 rows
                // are copied and 200 bytes wait.
                var rows = Math.Min((_end - _start) / rowBytes, _height - _row);
                if (rows == 0) return false;
                for (var i = 0; i < rows; i++, _row++)
                {
                    // Asked for little-endian 32-bit pixels with red at bit 16: the wire's bytes are the pixels' bytes.
                    MemoryMarshal.Cast<byte, uint>(Data.Slice(i * rowBytes, rowBytes))
                        .CopyTo(Pixels.AsSpan((_y + _row) * Width + _x, _width));
                }
                Consume(rows * rowBytes);
                if (_row == _height)
                {
                    events.Add(new RfbEvent.Updated(_x, _y, _width, _height));
                    RectangleDone(reply);
                }
                return true;
            }
        }
        // Failed, and any stage without a case, never make progress.
        return false;
    }

    private bool Message(MemoryStream reply, List<RfbEvent> events)
    {
        if (!Has(1)) return false;
        switch (Data[0])
        {
            case 0: // FramebufferUpdate
                if (!Has(4)) return false;
                // Byte 1 is padding; the rectangle count is at offset 2.
                _rectangles = U16(2);
                Consume(4);
                // An update with no rectangles asks for the next one straight away.
                if (_rectangles == 0) UpdateDone(reply);
                else _stage = Stage.Rectangle;
                return true;
            case 1: // SetColourMapEntries: no use to a true-colour client, but it must be read past
                // A 6-byte header, then 6 bytes per colour. For example, 3 colours need 24 more
                // bytes before any of it is consumed.
                if (!Has(6) || !Has(6 + 6 * U16(4))) return false;
                Consume(6 + 6 * U16(4));
                return true;
            case 2:
                // Bell is a single byte with nothing after it.
                Consume(1);
                events.Add(new RfbEvent.Bell());
                return true;
            case 3: // ServerCutText
            {
                if (!Has(8)) return false;
                // Bytes 1 to 3 are padding; the text length is at offset 4.
                var length = (int)U32(4);
                if (!Has(8 + length)) return false;
                events.Add(new RfbEvent.Clipboard(Encoding.Latin1.GetString(Data.Slice(8, length))));
                Consume(8 + length);
                return true;
            }
            default:
                return Fail(events, string.Format(Strings.VncProtocolError, $"message {Data[0]}"));
        }
    }

    private bool Rectangle(MemoryStream reply, List<RfbEvent> events)
    {
        if (!Has(12)) return false;
        // Every rectangle starts with x, y, width and height as 16-bit values, then a signed
        // 32-bit encoding.
        int x = U16(0), y = U16(2), width = U16(4), height = U16(6);
        var encoding = BinaryPrimitives.ReadInt32BigEndian(Data[8..]);
        switch (encoding)
        {
            case EncodingDesktopSize:
                // DesktopSize carries no pixel data and ignores x and y. The new array starts all
                // zero, which is black, and the rectangle still counts toward the update's total.
                Consume(12);
                (Width, Height) = (width, height);
                Pixels = new uint[width * height];
                _resized = true;
                events.Add(new RfbEvent.Resized(width, height));
                RectangleDone(reply);
                return true;
            case EncodingRaw:
                // The bounds are checked before any byte is taken, so server coordinates cannot
                // write past the end of Pixels.
                if (!Inside(x, y, width, height)) return Fail(events, string.Format(Strings.VncProtocolError, "raw rectangle"));
                Consume(12);
                (_x, _y, _width, _height, _row) = (x, y, width, height, 0);
                // An empty Raw rectangle has no pixel bytes to wait for.
                if (width == 0 || height == 0) RectangleDone(reply);
                else _stage = Stage.RawRows;
                return true;
            case EncodingCopyRect:
            {
                // CopyRect adds 4 bytes: the source x and y.
                if (!Has(16)) return false;
                int fromX = U16(12), fromY = U16(14);
                if (!Inside(x, y, width, height) || !Inside(fromX, fromY, width, height))
                    return Fail(events, string.Format(Strings.VncProtocolError, "copied rectangle"));
                Consume(16);
                // Overlapping moves: rows go bottom-up when moving down; within a row, span copies handle overlap.
                for (var i = 0; i < height; i++)
                {
                    // For example, moving rows 0 to 9 down to rows 1 to 10 copies row 9 first, so
                    // no source row is overwritten before it is read.
                    var row = fromY < y ? height - 1 - i : i;
                    Pixels.AsSpan((fromY + row) * Width + fromX, width).CopyTo(Pixels.AsSpan((y + row) * Width + x, width));
                }
                events.Add(new RfbEvent.Updated(x, y, width, height));
                RectangleDone(reply);
                return true;
            }
            default:
                return Fail(events, string.Format(Strings.VncProtocolError, $"encoding {encoding}"));
        }
    }

    /// <summary>
    /// Only the right and bottom edges need checking: coordinates read as 16-bit values are never
    /// negative.
    /// </summary>
    private bool Inside(int x, int y, int width, int height) => x + width <= Width && y + height <= Height;

    private void RectangleDone(MemoryStream reply)
    {
        // Counts down once per rectangle; the last rectangle ends the update.
        if (--_rectangles == 0) UpdateDone(reply);
        else _stage = Stage.Rectangle;
    }

    /// <summary>Asks for the next update: only the changes, or the whole desktop after a resize.</summary>
    private void UpdateDone(MemoryStream reply)
    {
        reply.Write(UpdateRequest(!_resized));
        _resized = false;
        _stage = Stage.Message;
    }

    private bool Secure(byte type, MemoryStream reply, List<RfbEvent> events)
    {
        if (type == SecurityVnc)
        {
            // Covers a 3.3 server that picks VNC authentication on its own when no password is
            // known.
            if (_password is null) return Fail(events, Strings.VncPasswordMissing);
            _vncAuth = true;
            _stage = Stage.Challenge;
            return true;
        }
        // None has a result to read only in 3.8.
        if (_minor == 8)
        {
            _stage = Stage.SecurityResult;
            return true;
        }
        // Before 3.8, None goes straight to ClientInit with no result to read.
        return ClientInit(reply);
    }

    /// <summary>ClientInit: shared, so other viewers of the desktop stay connected.</summary>
    private bool ClientInit(MemoryStream reply)
    {
        reply.WriteByte(1);
        _stage = Stage.ServerInit;
        return true;
    }

    /// <summary>A failure that comes with the server's reason (a 32-bit length and the text) at the offset.</summary>
    private bool ServerRefused(int at, List<RfbEvent> events, bool password = false)
    {
        // Waits until the whole reason is buffered. Nothing is consumed, since the session ends
        // here.
        if (!Has(at + 4) || !Has(at + 4 + (int)U32(at))) return false;
        var reason = Encoding.UTF8.GetString(Data.Slice(at + 4, (int)U32(at))).Trim();
        return Fail(events, reason.Length > 0 ? reason : password ? Strings.VncPasswordRefused : Strings.VncServerRefused);
    }

    private bool Fail(List<RfbEvent> events, string message)
    {
        // Returning false ends the Step loop, and the Failed stage makes every later Receive a
        // no-op.
        _stage = Stage.Failed;
        events.Add(new RfbEvent.Failed(new RfbFailure(message)));
        return false;
    }

    private void Consume(int count) => _start += count;

    /// <summary>VNC authentication: the challenge encrypted with DES under the password's first 8 bytes,
    /// each byte's bits mirrored (the protocol's historic quirk).</summary>
    private byte[] Encrypt(ReadOnlySpan<byte> challenge)
    {
        var key = new byte[8];
        // Only the first 8 UTF-8 bytes count, and a shorter password leaves zero bytes. For
        // example, "abc" fills 3 key bytes and leaves 5 zeros.
        var password = Encoding.UTF8.GetBytes(_password!);
        for (var i = 0; i < Math.Min(8, password.Length); i++)
        {
            byte b = password[i], mirrored = 0;
            // For example, 0x01 becomes 0x80, and 'a' (0x61, 01100001) becomes 0x86 (10000110).
            for (var bit = 0; bit < 8; bit++) mirrored |= (byte)(((b >> bit) & 1) << (7 - bit));
            key[i] = mirrored;
        }
        using var des = DES.Create();
        des.Key = key;
        // ECB without padding: the 16-byte challenge is two independent 8-byte blocks.
        return des.EncryptEcb(challenge, PaddingMode.None);
    }

    /// <summary>
    /// 20 bytes: the message type, 3 bytes of padding, the 16-byte pixel format, then 3 bytes of
    /// padding. Each colour maximum is a 16-bit big-endian 255. The RawRows copy and the Pixels
    /// layout depend on this exact format.
    /// </summary>
    private static readonly byte[] SetPixelFormat =
    [
        0, 0, 0, 0,
        32, 24, 0, 1, // bits per pixel, depth, little-endian, true colour
        0, 255, 0, 255, 0, 255, // red, green, blue maximum
        16, 8, 0, // red, green, blue shift
        0, 0, 0,
    ];

    /// <summary>
    /// Listed in order of preference. DesktopSize asks the server to report size changes as a
    /// rectangle.
    /// </summary>
    private static readonly byte[] SetEncodings = Encodings(EncodingCopyRect, EncodingRaw, EncodingDesktopSize);

    private static byte[] Encodings(params int[] encodings)
    {
        var message = new byte[4 + 4 * encodings.Length];
        message[0] = 2;
        // Byte 1 is padding.
        BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(2), (ushort)encodings.Length);
        for (var i = 0; i < encodings.Length; i++) BinaryPrimitives.WriteInt32BigEndian(message.AsSpan(4 + 4 * i), encodings[i]);
        return message;
    }

    private byte[] UpdateRequest(bool incremental)
    {
        var message = new byte[10];
        message[0] = 3;
        message[1] = incremental ? (byte)1 : (byte)0;
        // x and y stay 0, so every request covers the whole desktop at its current size.
        BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(6), (ushort)Width);
        BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(8), (ushort)Height);
        return message;
    }
}
