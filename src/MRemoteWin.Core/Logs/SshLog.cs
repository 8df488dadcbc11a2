using System;
using System.Linq;

namespace MRemoteWin.Core;

/// <summary>Reads OpenSSH's own log lines (its <c>-E</c> file at LogLevel VERBOSE, or DEBUG when verbose).</summary>
public static class SshLog
{
    /// <summary>What ends a connection attempt; ssh prints these once and exits.</summary>
    private static readonly string[] Errors =
    [
        "Permission denied", "Host key verification failed", "Connection refused", "Could not resolve hostname",
        "Connection timed out", "Operation timed out", "Connection closed by", "Connection reset", "No route to host",
        "Network is unreachable", "Too many authentication failures", "Unable to negotiate", "has changed and you have requested",
        "kex_exchange_identification",
    ];

    /// <summary>ssh's session statistics, printed at VERBOSE on every exit.</summary>
    private static readonly string[] Chatter = ["Transferred: ", "Bytes per second: "];

    public static LogLevel Classify(string line)
    {
        // debug lines are checked first, so one quoting an error phrase stays Debug.
        if (line.StartsWith("debug", StringComparison.Ordinal)) return LogLevel.Debug;
        // Lines ssh prefixes with its own name, and lines holding an Errors phrase in any case,
        // are errors; this comes before the warning check.
        if (line.StartsWith("ssh: ", StringComparison.Ordinal) || Errors.Any(e => line.Contains(e, StringComparison.OrdinalIgnoreCase)))
            return LogLevel.Error;
        // Warning lines and lines starting with @ count as warnings unless they already matched an
        // error above.
        if (line.StartsWith("Warning:", StringComparison.OrdinalIgnoreCase) || line.StartsWith("@", StringComparison.Ordinal))
            return LogLevel.Warning;
        // The statistics come on every exit, so they are kept down to Debug instead of adding Info
        // lines.
        if (Chatter.Any(c => line.StartsWith(c, StringComparison.Ordinal))) return LogLevel.Debug;
        return LogLevel.Info;
    }

    /// <summary>OpenSSH's VERBOSE line once a method succeeds, e.g.
    /// <c>Authenticated to host ([10.0.0.5]:22) using "password".</c> - the session is up from here.</summary>
    public static bool IsAuthenticated(string line) => line.StartsWith("Authenticated to ", StringComparison.Ordinal);
}
