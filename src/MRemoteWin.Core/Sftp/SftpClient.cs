using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MRemoteWin;

namespace MRemoteWin.Core;

public enum SftpFileType { Missing, File, Directory, Other }

/// <summary>One name of a remote folder; Size is known for files.</summary>
public sealed record SftpEntry(string Name, SftpFileType Type, long? Size)
{
    public bool IsFile => Type == SftpFileType.File;
    public bool IsDirectory => Type == SftpFileType.Directory;
}

/// <summary>
/// SFTP version 3 over a child's standard input and output (ssh's sftp subsystem, or sftp-server).
/// One request at a time; failures are <see cref="IOException"/>s carrying the server's message.
/// </summary>
public sealed class SftpClient
{
    /// <summary>
    /// These are packet type codes as SFTP version 3 numbers them: requests below 100, replies from
    /// 101.
    /// </summary>
    private const byte Init = 1, Version = 2, Open = 3, Close = 4, Read = 5, Write = 6, FStat = 8,
        OpenDir = 11, ReadDir = 12, Remove = 13, RealPath = 16, Stat = 17,
        Status = 101, Handle = 102, Data = 103, Name = 104, Attrs = 105;
    /// <summary>
    /// Status codes other than OK (0). Only these three get special handling; Expect turns any
    /// other into an IOException.
    /// </summary>
    private const uint NoSuchFile = 2, Failure = 4, StatusEof = 1;
    /// <summary>
    /// A 32 KiB read or write request keeps every packet far under the 1 MiB limit Receive accepts.
    /// </summary>
    private const int Chunk = 32 * 1024;

    private readonly Stream _toServer, _fromServer;
    private readonly Func<string?> _lostReason;
    /// <summary>
    /// The gate covers a whole send-and-receive exchange, so each reply is read by the request that
    /// is waiting for it.
    /// </summary>
    private readonly object _gate = new();
    private uint _id;
    /// <summary>
    /// CancelTransfer sets this from another thread. Transfers read it once per chunk.
    /// </summary>
    private volatile bool _cancel;

    /// <param name="lostReason">What to say when the stream ends, ssh's own last words if it has any.</param>
    internal SftpClient(Stream toServer, Stream fromServer, Func<string?> lostReason)
    {
        _toServer = toServer;
        _fromServer = fromServer;
        _lostReason = lostReason;
    }

    /// <summary>The version handshake; it completes only once ssh has signed in.</summary>
    public void Initialize()
    {
        lock (_gate)
        {
            // INIT carries no request id. Version 3 is proposed, any VERSION reply is accepted,
            // and the extensions in that reply are never read.
            Send(new Packet(Init).U32(3));
            if (Receive().Type != Version) throw Lost();
        }
    }

    /// <summary>The absolute, normalised form of a remote path.</summary>
    public string CanonicalPath(string path)
    {
        // Only the first name of the reply is read. A reply announcing zero names counts as a
        // broken connection.
        var reply = Expect(Request(new Packet(RealPath).Str(path)), Name);
        if (reply.U32() < 1) throw Lost();
        return reply.Str();
    }

    /// <summary>A folder's entries, folders first, without <c>.</c>, <c>..</c> and names no path can hold.</summary>
    public IReadOnlyList<SftpEntry> List(string path)
    {
        // The handle is opaque bytes and is echoed back unchanged in every later request.
        var handle = Expect(Request(new Packet(OpenDir).Str(path)), Handle).Bytes();
        var entries = new List<SftpEntry>();
        try
        {
            while (true)
            {
                var reply = Request(new Packet(ReadDir).Bin(handle));
                // Peek leaves the code unread, so a status other than EOF still reaches Expect and
                // throws with the server's message.
                if (reply.Type == Status && reply.Body.Peek() == StatusEof) break;
                var names = Expect(reply, Name);
                for (var count = names.U32(); count > 0; count--)
                {
                    var name = names.Str();
                    // This skips the long name so the reader stays aligned on the attributes that
                    // follow.
                    names.Str(); // the long name, ls -l style
                    var (type, size) = names.Attributes();
                    // Dropping ".", "..", empty names and names with '/' or NUL keeps every listed
                    // name valid for Child. Size is kept only for files.
                    if (IsPlainName(name)) entries.Add(new SftpEntry(name, type, type == SftpFileType.File ? size : null));
                }
            }
        }
        finally { CloseHandle(handle); }
        // False sorts before true, so folders come first, then names case-insensitively. The
        // handle is already closed by this point.
        return entries.OrderBy(e => !e.IsDirectory).ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>What a remote path is (links followed); Missing when there is nothing.</summary>
    public SftpFileType RemoteType(string path)
    {
        var reply = Request(new Packet(Stat).Str(path));
        // No-such-file becomes Missing rather than an exception. Every other error status throws
        // through Expect.
        if (reply.Type == Status && reply.Body.Peek() == NoSuchFile) return SftpFileType.Missing;
        return Expect(reply, Attrs).Attributes().Type;
    }

    /// <summary>
    /// Copies a local file to the server. Without <paramref name="overwrite"/> an existing remote file
    /// is left alone and the upload fails. <paramref name="progress"/> gets (done, total); its last call,
    /// with done equal to total, comes once the file is closed.
    /// </summary>
    public void Upload(string local, string remote, bool overwrite, Action<long, long> progress)
    {
        // A cancel requested before this call is forgotten. Only a cancel made during the transfer
        // stops it.
        _cancel = false;
        using var source = File.OpenRead(local);
        // The total is the local length at open. If the file grows meanwhile, done passes total
        // and the loop simply stops reporting.
        var total = source.Length;
        // WRITE | CREAT | TRUNC, or EXCL instead of TRUNC.
        var open = Request(new Packet(Open).Str(remote).U32(overwrite ? 0x1Au : 0x2Au).U32(0));
        // An exclusive create on an existing file comes back as the generic Failure status. The
        // Stat tells that case apart from other failures, which Expect reports with the server's
        // text.
        if (!overwrite && open.Type == Status && open.Body.Peek() == Failure && RemoteType(remote) != SftpFileType.Missing)
            throw new IOException(string.Format(Strings.SftpFileExists, remote));
        var handle = Expect(open, Handle).Bytes();
        var buffer = new byte[Chunk];
        long done = 0;
        try
        {
            int n;
            while ((n = source.Read(buffer, 0, buffer.Length)) > 0)
            {
                if (_cancel) throw new IOException(Strings.SftpCancelled);
                // Each WRITE names its absolute offset, and each reply is awaited before the next
                // chunk is read.
                Expect(Request(new Packet(Write).Bin(handle).U64((ulong)done).Bin(buffer.AsSpan(0, n))), Status);
                done += n;
                // Done equal to total is never reported here; the queue treats that report as
                // completion, so it waits until after the close. An empty file reports only (0,
                // 0).
                if (done < total) progress(done, total);
            }
        }
        catch (IOException)
        {
            try
            {
                CloseHandle(handle);
                // The remote file is removed only on cancel. A failed write leaves the partial
                // remote file in place.
                if (_cancel) Request(new Packet(Remove).Str(remote)); // a partial copy is no copy
            }
            catch (IOException) { } // the first failure is the one to report
            throw;
        }
        // Only this close is checked: an error at close fails the upload. On the error path the
        // close reply is ignored.
        CloseHandle(handle, check: true);
        progress(done, done);
    }

    /// <summary>Copies a remote file here, as <see cref="Upload"/> does the other way.</summary>
    public void Download(string remote, string local, bool overwrite, Action<long, long> progress)
    {
        _cancel = false;
        // Open flag 1 is read only.
        var handle = Expect(Request(new Packet(Open).Str(remote).U32(1).U32(0)), Handle).Bytes();
        long done = 0;
        try
        {
            var (_, size) = Expect(Request(new Packet(FStat).Bin(handle)), Attrs).Attributes();
            // A server that omits the size gives a total of 0, so the only report is the final one
            // after the end.
            var total = size ?? 0;
            // Without overwrite, an existing local file makes CreateNew throw an IOException after
            // the remote handle is open; the finally still closes it.
            using (var target = new FileStream(local, overwrite ? FileMode.Create : FileMode.CreateNew, FileAccess.Write))
            {
                try
                {
                    while (true)
                    {
                        if (_cancel) throw new IOException(Strings.SftpCancelled);
                        var reply = Request(new Packet(Read).Bin(handle).U64((ulong)done).U32(Chunk));
                        if (reply.Type == Status && reply.Body.Peek() == StatusEof) break;
                        var data = Expect(reply, Data).Bytes();
                        target.Write(data);
                        done += data.Length;
                        if (done < total) progress(done, total);
                    }
                }
                catch (IOException) when (_cancel)
                {
                    target.Dispose();
                    File.Delete(local);
                    throw;
                }
            }
        }
        finally { CloseHandle(handle); }
        progress(done, done);
    }

    /// <summary>Stops the running transfer at its next chunk; it throws an IOException. Safe from any thread.</summary>
    public void CancelTransfer() => _cancel = true;

    /// <summary>The remote path of <paramref name="name"/> in <paramref name="directory"/>; IOException for a name that is not one file name.</summary>
    public static string Child(string name, string directory)
    {
        if (!IsPlainName(name)) throw new IOException(string.Format(Strings.SftpBadName, name));
        // Trailing slashes are trimmed first: "/" with "a" gives "/a", and "/home/u/" gives
        // "/home/u/a".
        return directory.TrimEnd('/') + "/" + name;
    }

    /// <summary>
    /// <paramref name="name"/> as Windows can store it: reserved characters and controls become
    /// <c>_</c>, trailing dots and blanks go, and device names get a <c>_</c> in front.
    /// </summary>
    public static string SuggestedLocalName(string name)
    {
        // Controls below 32 and the nine reserved characters each become one '_', so the length is
        // preserved until the trim.
        var chars = name.Select(c => c < 32 || "<>:\"/\\|?*".Contains(c) ? '_' : c).ToArray();
        // "a. " becomes "a", while "..." trims to nothing and becomes "_".
        var result = new string(chars).TrimEnd('.', ' ');
        if (result.Length == 0) return "_";
        // Only the part before the first dot is tested, so "con.txt" becomes "_con.txt". COM1–COM9
        // and LPT1–LPT9 match; COM0 does not.
        var stem = result.Split('.')[0].TrimEnd(' ').ToUpperInvariant();
        var device = stem is "CON" or "PRN" or "AUX" or "NUL"
            || (stem.Length == 4 && (stem.StartsWith("COM") || stem.StartsWith("LPT")) && stem[3] is >= '1' and <= '9');
        return device ? "_" + result : result;
    }

    private static bool IsPlainName(string name) =>
        name.Length > 0 && name is not "." and not ".." && name.IndexOfAny(['/', '\0']) < 0;

    private void CloseHandle(byte[] handle, bool check = false)
    {
        var reply = Request(new Packet(Close).Bin(handle));
        // Without check, any reply to CLOSE, error or not, is accepted silently.
        if (check) Expect(reply, Status);
    }

    private (byte Type, Reader Body) Request(Packet packet)
    {
        lock (_gate)
        {
            var id = ++_id;
            Send(packet.WithId(id));
            var reply = Receive();
            // A reply for another id means the stream is out of step. It is treated as lost, not
            // resynchronised.
            if (reply.Body.U32() != id) throw Lost();
            return reply;
        }
    }

    /// <summary>The reply's body when it has the expected type; a status other than OK becomes an IOException.</summary>
    private static Reader Expect((byte Type, Reader Body) reply, byte type)
    {
        // Expect(…, Status) passes only through the code-0 branch below.
        if (reply.Type == type && type != Status) return reply.Body;
        if (reply.Type != Status) throw new IOException(Strings.SftpConnectionLost);
        var code = reply.Body.U32();
        // For an expected status, the body is returned positioned after the code.
        if (code == 0 && type == Status) return reply.Body;
        var message = reply.Body.Str();
        // FileNotFoundException derives from IOException, so catch (IOException) blocks still take
        // it.
        throw code == NoSuchFile ? new FileNotFoundException(message) : new IOException(message);
    }

    private void Send(Packet packet)
    {
        try
        {
            _toServer.Write(packet.ToArray());
            _toServer.Flush();
        }
        catch (IOException) { throw Lost(); }
    }

    private (byte Type, Reader Body) Receive()
    {
        try
        {
            var header = new byte[4];
            _fromServer.ReadExactly(header);
            var length = BinaryPrimitives.ReadUInt32BigEndian(header);
            // A shell's chatter on the channel shows up as an absurd length.
            if (length is 0 or > 1024 * 1024) throw Lost();
            var body = new byte[length];
            _fromServer.ReadExactly(body);
            // The reader starts after the type byte. For every reply but VERSION, the next u32 is
            // the request id.
            return (body[0], new Reader(body, 1));
        }
        catch (EndOfStreamException) { throw Lost(); }
    }

    private IOException Lost() => new(_lostReason() ?? Strings.SftpConnectionLost);

    /// <summary>An outgoing packet: length, type, then the request id and fields, big-endian.</summary>
    private sealed class Packet
    {
        private readonly MemoryStream _body = new();
        private readonly byte _type;
        public Packet(byte type) => _type = type;

        /// <summary>
        /// The id is known only inside Request's lock, so it is inserted before fields already
        /// written: [fields] becomes [id][fields].
        /// </summary>
        public Packet WithId(uint id)
        {
            var rest = _body.ToArray();
            _body.SetLength(0);
            U32(id).Raw(rest);
            return this;
        }

        public Packet U32(uint value) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteUInt32BigEndian(b, value); return Raw(b); }
        public Packet U64(ulong value) { Span<byte> b = stackalloc byte[8]; BinaryPrimitives.WriteUInt64BigEndian(b, value); return Raw(b); }
        public Packet Bin(ReadOnlySpan<byte> data) => U32((uint)data.Length).Raw(data);
        public Packet Str(string text) => Bin(Encoding.UTF8.GetBytes(text));
        private Packet Raw(ReadOnlySpan<byte> data) { _body.Write(data); return this; }

        public byte[] ToArray()
        {
            var packet = new byte[5 + _body.Length];
            // The length counts the type byte and body but not its own 4 bytes. A 3-byte body
            // gives length 4 and an 8-byte packet.
            BinaryPrimitives.WriteUInt32BigEndian(packet, (uint)(1 + _body.Length));
            packet[4] = _type;
            _body.ToArray().CopyTo(packet, 5);
            return packet;
        }
    }

    /// <summary>Reads a reply's fields in order; running past the end means a broken reply.</summary>
    private sealed class Reader(byte[] data, int position)
    {
        private int _position = position;

        /// <summary>The next u32 left unread: a status reply's code.</summary>
        public uint Peek() => data.Length >= _position + 4 ? BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(_position)) : uint.MaxValue;
        public uint U32() => BinaryPrimitives.ReadUInt32BigEndian(Take(4));
        public ulong U64() => BinaryPrimitives.ReadUInt64BigEndian(Take(8));
        /// <summary>
        /// Lengths above int.MaxValue are capped so the cast cannot go negative; Take then throws
        /// since no reply is that long.
        /// </summary>
        public byte[] Bytes() => Take((int)Math.Min(U32(), int.MaxValue)).ToArray();
        public string Str() => Encoding.UTF8.GetString(Take((int)Math.Min(U32(), int.MaxValue)));

        /// <summary>The type and size of an ATTRS field (v3: flags, then the fields they announce).</summary>
        public (SftpFileType Type, long? Size) Attributes()
        {
            var flags = U32();
            // The fields must be consumed in flag order: size (1), uid/gid (2), permissions (4),
            // times (8), extensions (0x80000000).
            long? size = (flags & 1) != 0 ? (long)U64() : null;
            if ((flags & 2) != 0) Take(8); // uid, gid
            var type = SftpFileType.Other;
            if ((flags & 4) != 0)
                type = (U32() & 0xF000) switch { 0x8000 => SftpFileType.File, 0x4000 => SftpFileType.Directory, _ => SftpFileType.Other };
            if ((flags & 8) != 0) Take(8); // atime, mtime
            if ((flags & 0x80000000) != 0)
                for (var n = U32(); n > 0; n--) { Str(); Str(); }
            return (type, size);
        }

        private ReadOnlySpan<byte> Take(int count)
        {
            if (count < 0 || _position + count > data.Length) throw new IOException(Strings.SftpConnectionLost);
            var span = data.AsSpan(_position, count);
            _position += count;
            return span;
        }
    }
}
