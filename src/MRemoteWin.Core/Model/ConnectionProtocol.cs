using System;
using System.Collections.Generic;
using System.Linq;

namespace MRemoteWin.Core;

/// <summary>The protocols a connection can name: mRemoteNG's list, of which those with a session or a launcher are supported.</summary>
public enum ConnectionProtocol
{
    RDP,
    VNC,
    SSH1,
    SSH,
    /// <summary>mRemoteNG's name for SSH; the same protocol.</summary>
    SSH2 = SSH,
    Telnet,
    Rlogin,
    RAW,
    HTTP,
    HTTPS,
    PowerShell,
    Console,
    ExtApp,
}

public static class ConnectionProtocols
{
    public static IReadOnlyList<ConnectionProtocol> All { get; } =
        Enum.GetValues<ConnectionProtocol>().Distinct().ToArray();

    /// <summary>The protocols that have a session or a launcher.</summary>
    public static bool IsSupported(ConnectionProtocol proto) =>
        proto is ConnectionProtocol.RDP or ConnectionProtocol.SSH or ConnectionProtocol.VNC or ConnectionProtocol.ExtApp;

    public static bool IsExternalApp(ConnectionProtocol proto) => proto == ConnectionProtocol.ExtApp;

    /// <summary>The protocol's name as files and the quick-connect box write it.</summary>
    public static string Wire(ConnectionProtocol proto) => proto.ToString();

    /// <summary>The protocol a name stands for (any case; mRemoteNG's SSH2 and IntApp included), or null.</summary>
    public static ConnectionProtocol? FromWire(string? name)
    {
        var text = name?.Trim() ?? "";
        // mRemoteNG's IntApp is read as ExtApp.
        if (text.Equals("IntApp", StringComparison.OrdinalIgnoreCase)) return ConnectionProtocol.ExtApp;
        // Enum.TryParse would also take a number such as "3"; text starting with a digit is
        // refused so only names parse.
        return text.Length > 0 && !char.IsDigit(text[0]) && Enum.TryParse<ConnectionProtocol>(text, true, out var proto) ? proto : null;
    }

    /// <summary>
    /// 0 for protocols without a default port: SSH1 and SSH share 22, while RAW, Console and ExtApp
    /// fall to 0.
    /// </summary>
    public static int DefaultPort(ConnectionProtocol proto) => proto switch
    {
        ConnectionProtocol.RDP => 3389,
        ConnectionProtocol.VNC => 5900,
        ConnectionProtocol.SSH1 or ConnectionProtocol.SSH => 22,
        ConnectionProtocol.Telnet => 23,
        ConnectionProtocol.Rlogin => 513,
        ConnectionProtocol.HTTP => 80,
        ConnectionProtocol.HTTPS => 443,
        ConnectionProtocol.PowerShell => 5985,
        _ => 0,
    };
}
