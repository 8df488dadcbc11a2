using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MRemoteWin.Core;

/// <summary>Reads what is typed into the quick-connect box and keeps its history.</summary>
public static class QuickConnect
{
    /// <summary>The protocols a typed address can open: those with a session of their own.</summary>
    public static IReadOnlyList<ConnectionProtocol> Protocols { get; } =
        [ConnectionProtocol.RDP, ConnectionProtocol.SSH, ConnectionProtocol.VNC];

    /// <summary>
    /// A connection for <c>host</c>, <c>host:port</c>, <c>user@host</c> or <c>user@host:port</c>, on the
    /// protocol's default port when none is given; null for an empty or malformed entry.
    /// </summary>
    public static ConnectionItem? Connection(string entry, ConnectionProtocol proto)
    {
        var text = entry.Trim();
        // White space or a control character anywhere in the entry rejects it, so a typed address
        // is always one word.
        if (text.Length == 0 || text.Any(c => char.IsWhiteSpace(c) || char.IsControl(c))) return null;

        var user = "";
        // The last '@' splits user from host, so "a@b@host" gives user "a@b".
        var at = text.LastIndexOf('@');
        if (at >= 0)
        {
            user = text[..at];
            // A leading '@' with no user before it is malformed.
            if (user.Length == 0) return null;
        }
        var address = text[(at + 1)..];

        var port = ConnectionProtocols.DefaultPort(proto);
        // Only the first colon splits off the port. An address with more colons, such as an
        // unbracketed IPv6 literal, leaves a non-digit in the port and returns null.
        var colon = address.IndexOf(':');
        if (colon >= 0)
        {
            var digits = address[(colon + 1)..];
            // Signs, spaces and non-ASCII digits fail the digit test. A number too long for int
            // fails TryParse. "host:0" and "host:65536" fail the range check.
            if (digits.Length == 0 || !digits.All(char.IsAsciiDigit)
                || !int.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out port) || port is < 1 or > 65535)
                return null;
            address = address[..colon];
        }
        // A leading dash would reach ssh as an option.
        if (address.Length == 0 || address[0] == '-') return null;

        // The connection's name is the whole trimmed entry, user and port included.
        return new ConnectionItem(text, proto) { Host = address, Port = port, Username = user };
    }

    /// <summary>The history with the entry put first, an earlier copy of it dropped, at most <paramref name="cap"/> long.</summary>
    public static List<string> Remember(string entry, IEnumerable<string> history, int cap) =>
        history.Where(h => h != entry).Prepend(entry).Take(cap).ToList();
}
