using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MRemoteWin.Core;

/// <summary>How ssh is started for a connection: its arguments, environment and command line.</summary>
public sealed class SshLaunch
{
    private SshLaunch(IReadOnlyList<string> arguments) => Arguments = arguments;

    /// <summary>ssh's arguments, unquoted, the destination last.</summary>
    public IReadOnlyList<string> Arguments { get; }

    /// <summary>
    /// The launch of a terminal session, logging to <paramref name="logFile"/> at a level that keeps
    /// the "Authenticated to" line (DEBUG when <paramref name="verbose"/>); null when the host or
    /// jump host is not safe to pass or the extra arguments do not split.
    /// </summary>
    public static SshLaunch? Create(ConnectionItem item, string username, string logFile, bool verbose)
    {
        if (Options(item, username) is not { } options) return null;
        // ssh keeps the first value given for an -o option, so this LogLevel stands over any in
        // the extra arguments; the destination goes last, after every option.
        return new SshLaunch(["-E", logFile, "-o", verbose ? "LogLevel=DEBUG" : "LogLevel=VERBOSE", .. options, item.Host]);
    }

    /// <summary>
    /// A value ssh cannot take for an option or a shell word: not empty, no leading dash, and only
    /// letters, digits and <c>. _ - @ \ :</c>.
    /// </summary>
    public static bool IsSafeToken(string value) =>
        value.Length > 0 && value[0] != '-'
        && value.All(c => char.IsLetterOrDigit(c) || c is '.' or '_' or '-' or '@' or '\\' or ':');

    /// <summary>The connection options both ssh and sftp use, without the destination.</summary>
    internal static List<string>? Options(ConnectionItem item, string username)
    {
        var ssh = item.Ssh;
        // A host starting with a dash would be read by ssh as an option, so it is refused.
        if (!IsSafeToken(item.Host)) return null;
        // Invariant culture keeps the port digits the same in every locale.
        var args = new List<string> { "-p", item.Port.ToString(System.Globalization.CultureInfo.InvariantCulture), "-l", username };
        if (ssh.IdentityFile.Length > 0) args.AddRange(["-i", ssh.IdentityFile]);
        if (ssh.IdentitiesOnly) args.AddRange(["-o", "IdentitiesOnly=yes"]);
        if (!ssh.UseAgent) args.AddRange(["-o", "IdentityAgent=none"]);
        if (ssh.JumpHost.Length > 0)
        {
            if (!IsSafeToken(ssh.JumpHost) || (ssh.JumpUser.Length > 0 && !IsSafeToken(ssh.JumpUser))) return null;
            // An IPv6 address holds colons, so it is bracketed to keep the port apart: fe80::1
            // with port 22 gives [fe80::1]:22.
            var host = ssh.JumpHost.Contains(':') ? $"[{ssh.JumpHost}]" : ssh.JumpHost;
            // For example user admin, host bastion, port 2222 gives admin@bastion:2222.
            args.AddRange(["-J", (ssh.JumpUser.Length > 0 ? ssh.JumpUser + "@" : "") + host + ":" + ssh.JumpPort]);
        }
        // After ours, so the user's -o options cannot lower the log level SshLog reads.
        if (Split(ssh.ExtraArguments) is not { } extra) return null;
        args.AddRange(extra);
        return args;
    }

    /// <summary>
    /// Splits as a shell would: blanks separate words, single or double quotes group them.
    /// A backslash is a plain character, so Windows paths pass as typed. Null for an open quote.
    /// </summary>
    internal static List<string>? Split(string text)
    {
        var words = new List<string>();
        var word = new StringBuilder();
        // Whether a word was started, not its length, decides if it is kept, so a b gives a, an
        // empty word and b when the middle word is written as two quotes.
        bool inWord = false;
        char quote = '\0';
        foreach (var c in text)
        {
            // Inside quotes everything but the closing quote is literal, blanks and the other
            // quote kind included.
            if (quote != '\0')
            {
                if (c == quote) quote = '\0'; else word.Append(c);
            }
            else if (c is '"' or '\'') { quote = c; inWord = true; }
            else if (char.IsWhiteSpace(c))
            {
                if (inWord) words.Add(word.ToString());
                word.Clear();
                inWord = false;
            }
            else { word.Append(c); inWord = true; }
        }
        // An unclosed quote makes Options refuse the launch.
        if (quote != '\0') return null;
        if (inWord) words.Add(word.ToString());
        return words;
    }

    /// <summary>
    /// The environment ssh runs with: the given one plus what makes it ask mrm-askpass, always,
    /// and tells the helper the pipe. DISPLAY is set when missing, since older ssh builds use
    /// SSH_ASKPASS only with one.
    /// </summary>
    public static Dictionary<string, string> BuildEnvironment(IReadOnlyDictionary<string, string> environment,
        string askPassPath, string pipeName)
    {
        // Names compare case-insensitively as Windows does; two given names that differ only in
        // case make this constructor throw. The three entries below replace any the environment
        // already has.
        var result = new Dictionary<string, string>(environment, StringComparer.OrdinalIgnoreCase)
        {
            ["SSH_ASKPASS"] = askPassPath,
            ["SSH_ASKPASS_REQUIRE"] = "force",
            ["MRM_ASKPASS_PIPE"] = pipeName,
        };
        // An empty DISPLAY counts as missing.
        if (!result.TryGetValue("DISPLAY", out var display) || display.Length == 0) result["DISPLAY"] = "localhost:0.0";
        return result;
    }

    /// <summary>A CreateProcess command line: the program quoted, each argument quoted by the rules the C runtime parses back.</summary>
    public static string CommandLine(string exe, IEnumerable<string> args)
    {
        var line = new StringBuilder().Append('"').Append(exe).Append('"');
        foreach (var arg in args) line.Append(' ').Append(Quote(arg));
        return line.ToString();
    }

    /// <summary>One argument as the C runtime parses it back: as it is when it holds no blank or quote, else quoted.</summary>
    internal static string Quote(string arg)
    {
        // An empty argument must still be quoted as a pair of quotes, or it would vanish from the
        // command line.
        if (arg.Length > 0 && !arg.Any(c => char.IsWhiteSpace(c) || c == '"')) return arg;
        var quoted = new StringBuilder("\"");
        var slashes = 0;
        foreach (var c in arg)
        {
            if (c == '\\') { slashes++; continue; }
            // Backslashes double only before a quote, which is escaped itself.
            quoted.Append('\\', c == '"' ? slashes * 2 + 1 : slashes).Append(c);
            slashes = 0;
        }
        // Trailing backslashes double because the closing quote follows: C:\my dir\ becomes "C:\my
        // dir\\".
        return quoted.Append('\\', slashes * 2).Append('"').ToString();
    }

    /// <summary>A CreateProcess Unicode environment block: sorted <c>name=value</c> entries, each ended by NUL, then a NUL.</summary>
    public static string EnvironmentBlock(IReadOnlyDictionary<string, string> environment)
    {
        var block = new StringBuilder();
        // CreateProcess expects entries sorted by name, case-insensitively.
        foreach (var (name, value) in environment.OrderBy(e => e.Key, StringComparer.OrdinalIgnoreCase))
            block.Append(name).Append('=').Append(value).Append('\0');
        // An empty environment still needs two NULs; {A=1} gives A=1, NUL, NUL.
        if (block.Length == 0) block.Append('\0');
        return block.Append('\0').ToString();
    }
}

/// <summary>How the SFTP window starts ssh: the connection's options and the sftp subsystem.</summary>
public static class SftpLaunch
{
    /// <summary>ssh's arguments for the sftp subsystem, or null as <see cref="SshLaunch.Create"/> refuses.</summary>
    public static IReadOnlyList<string>? Arguments(ConnectionItem item, string user) =>
        SshLaunch.Options(item, user) is { } options ? [.. options, "-s", item.Host, "sftp"] : null;
}
