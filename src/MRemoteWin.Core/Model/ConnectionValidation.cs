using System;
using System.Linq;
using MRemoteWin;

namespace MRemoteWin.Core;

/// <summary>What stops a connection from being opened, checked before a session starts.</summary>
public static class ConnectionValidation
{
    /// <summary>The message the session fails with, or null when the connection can be opened.</summary>
    public static string? Error(ConnectionItem item)
    {
        if (!ConnectionProtocols.IsSupported(item.Proto))
            return string.Format(Strings.UnsupportedProtocol, ConnectionProtocols.Wire(item.Proto));
        // Protocols run as an external app are not checked for a host here, so validation stops
        // before the host test.
        if (ConnectionProtocols.IsExternalApp(item.Proto)) return null;
        // The host is trimmed before the test, but IsHost still rejects white space inside it.
        if (!IsHost(item.Host.Trim()))
            return item.Proto == ConnectionProtocol.SSH ? Strings.SshBadHost : Strings.TelnetBadHost;
        // Only SSH has option checks of its own; any other protocol passes once the host is valid.
        return item.Proto == ConnectionProtocol.SSH ? SshOptions.ValidationError(item.Ssh) : null;
    }

    /// <summary>A host name or address: one word that no program could take for an option.</summary>
    internal static bool IsHost(string host) =>
        host.Length > 0 && host[0] != '-' && !host.Any(c => char.IsWhiteSpace(c) || char.IsControl(c) || c is '@' or ',');
}

/// <summary>The form of a panel name the tabs are grouped by.</summary>
public static class PanelName
{
    /// <summary>Trimmed, with every run of white space made one space; empty names the active panel.</summary>
    public static string Normalize(string? name) =>
        string.Join(' ', (name ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
}
