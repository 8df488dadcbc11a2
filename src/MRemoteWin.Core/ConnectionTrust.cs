using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MRemoteWin.Core;

/// <summary>What a connection would do on this machine that needs the user's consent.</summary>
public enum RiskKind
{
    /// <summary>SSH settings that make ssh run a local command or read or write a file of this machine.</summary>
    ExecutableCommand,
    /// <summary>RDP drive redirection: the server sees this machine's drives.</summary>
    FolderShare,
    /// <summary>RDP smart card redirection.</summary>
    SmartCard,
    /// <summary>RDP connects although the server's certificate does not check out.</summary>
    Certificate,
}

/// <summary>One risk of a connection; for <see cref="RiskKind.ExecutableCommand"/> the ssh options
/// that cause it ("ProxyCommand", "-F", ...), otherwise empty.</summary>
public sealed record ConnectionRisk(RiskKind Kind, IReadOnlyList<string> Options);

/// <summary>
/// The connections the user has let run despite their risks. An approval is kept per connection
/// as a hash of its risky values: a connection whose risks or their values changed since asks again.
/// </summary>
public sealed class ConnectionTrust(Func<Dictionary<string, string>> load, Action<Dictionary<string, string>> save)
{
    /// <summary>
    /// Loaded on first use and then kept; the store is not read again.
    /// </summary>
    private Dictionary<string, string>? _approved;

    /// <summary>Approvals that last only as long as the program runs (the test store's).</summary>
    public static ConnectionTrust InMemory() => new(() => [], _ => { });

    /// <summary>Whether the connection may run without asking: it has no risks, or they were approved as they are.</summary>
    public bool IsTrusted(ConnectionItem item)
    {
        var risks = Risks(item);
        // A connection with no risks is trusted with no stored approval. Otherwise the stored hash
        // must match the risks as they are now.
        return risks.Count == 0
            || (Approved.TryGetValue(Key(item), out var hash) && hash == Fingerprint(item, risks));
    }

    /// <summary>Approves the connection's risks with their present values, and saves the approvals.</summary>
    public void Trust(ConnectionItem item)
    {
        var risks = Risks(item);
        // Nothing is stored for a riskless connection, since it is trusted anyway.
        if (risks.Count == 0) return;
        Approved[Key(item)] = Fingerprint(item, risks);
        save(Approved);
    }

    private Dictionary<string, string> Approved => _approved ??= load();

    /// <summary>
    /// Keyed by id, so renaming a connection keeps its approval.
    /// </summary>
    private static string Key(ConnectionItem item) => item.Id.ToString("D");

    private static string Fingerprint(ConnectionItem item, IReadOnlyList<ConnectionRisk> risks)
    {
        var text = new StringBuilder();
        foreach (var risk in risks)
        {
            // The '\0' and '\n' separators make ["A","B"] and ["AB"] hash differently. Risks gives
            // a fixed order, so the same risks always give the same text.
            text.Append(risk.Kind).Append('\0').AppendJoin('\0', risk.Options).Append('\n');
            // The options' values count too: another ProxyCommand is another approval.
            if (risk.Kind == RiskKind.ExecutableCommand)
                text.Append(item.Ssh.ExtraArguments).Append('\0').Append(item.Ssh.IdentityFile).Append('\n');
        }
        return Hash(text.ToString());
    }

    /// <summary>
    /// Upper-case hex of SHA-256, 64 characters; Backups uses the first 8 of it.
    /// </summary>
    internal static string Hash(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    /// <summary>
    /// Text from a connection (or a remote server) made fit to quote in a prompt: control and
    /// format characters (which could hide or reorder what is shown) removed, line breaks and tabs
    /// turned into spaces, and cut to <paramref name="max"/> characters with an ellipsis.
    /// </summary>
    public static string PromptText(string? text, int max = 200)
    {
        if (string.IsNullOrEmpty(text)) return "";
        var clean = new StringBuilder(Math.Min(text.Length, max + 1));
        foreach (var c in text)
        {
            // Control whitespace (tab, CR, LF) becomes one space, and a run collapses, e.g.
            // "a\r\n\tb" gives "a b". A plain space is not a control character and is kept as it
            // is.
            if (char.IsWhiteSpace(c) && char.IsControl(c))
            {
                if (clean.Length == 0 || clean[^1] != ' ') clean.Append(' ');
            }
            else if (!char.IsControl(c) && CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.Format) clean.Append(c);
        }
        // Trim drops a space left at either end by a line break.
        var result = clean.ToString().Trim();
        if (result.Length <= max) return result;
        // One place is kept for the ellipsis, so max 5 on "abcdefgh" gives "abcd…".
        var cut = max - 1;
        // A cut right after a high surrogate drops that surrogate too, giving one character fewer.
        if (cut > 0 && char.IsHighSurrogate(result[cut - 1])) cut--; // never split a pair
        return result[..Math.Max(cut, 0)] + "…";
    }

    /// <summary>ssh -o keys that make ssh run a local command, load a library or read or write a chosen file.</summary>
    private static readonly string[] RiskyKeys =
    [
        "ProxyCommand", "LocalCommand", "PermitLocalCommand", "KnownHostsCommand", "PKCS11Provider",
        "SecurityKeyProvider", "XAuthLocation", "Include", "UserKnownHostsFile", "GlobalKnownHostsFile",
        "RevokedHostKeys", "ControlPath", "IdentityAgent",
    ];

    /// <summary>Keys naming a key file: what they are for on this machine, a risk only on a network
    /// path (reading it contacts another machine, and Windows offers it the user's sign-in).</summary>
    private static readonly string[] KeyFileKeys = ["IdentityFile", "CertificateFile"];

    /// <summary>ssh short options that take an argument (from ssh's option string).</summary>
    private const string ShortWithArgument = "bceilmopBDEFIJLOPQRSwW";

    /// <summary>Short options that read a config (which may hold commands), load a library, or write a file.</summary>
    private static readonly Dictionary<char, string> RiskyShort = new()
    {
        ['F'] = "-F", ['I'] = "-I", ['E'] = "-E", ['S'] = "-S",
    };

    /// <summary>The connection's risks, in the order the prompt lists them.</summary>
    public static IReadOnlyList<ConnectionRisk> Risks(ConnectionItem item)
    {
        var risks = new List<ConnectionRisk>();
        // A folder never runs, so it has no risks.
        if (item.IsFolder) return risks;
        // The order here (command, drives, smart card, certificate) is the order the prompt lists
        // and the fingerprint hashes.
        if (item.Proto == ConnectionProtocol.SSH && SshRiskyOptions(item.Ssh) is { Count: > 0 } options)
            risks.Add(new ConnectionRisk(RiskKind.ExecutableCommand, options));
        if (item.Proto == ConnectionProtocol.RDP)
        {
            if (item.Rdp.RedirectDrives) risks.Add(new ConnectionRisk(RiskKind.FolderShare, []));
            if (item.Rdp.RedirectSmartCards) risks.Add(new ConnectionRisk(RiskKind.SmartCard, []));
            if (item.Rdp.IgnoreCertificate) risks.Add(new ConnectionRisk(RiskKind.Certificate, []));
        }
        return risks;
    }

    private static List<string> SshRiskyOptions(SshOptions ssh)
    {
        var found = new List<string>();
        void Add(string option) { if (!found.Contains(option)) found.Add(option); }
        void Option(string setting) // "Key=Value" or "Key Value"
        {
            setting = setting.TrimStart();
            var end = setting.IndexOfAny([' ', '\t', '=']);
            var key = end < 0 ? setting : setting[..end];
            // "Key=Value", "Key Value" and "Key = Value" all give the same value, e.g.
            // "IdentityFile = \\srv\k" gives key IdentityFile, value \\srv\k.
            var value = end < 0 ? "" : setting[(end + 1)..].Trim().TrimStart('=').Trim();
            // The key matches ignoring case but is recorded in its listed spelling. The value of a
            // risky key does not matter; a key file key counts only on a network path.
            if (RiskyKeys.FirstOrDefault(k => k.Equals(key, StringComparison.OrdinalIgnoreCase)) is { } risky) Add(risky);
            else if (KeyFileKeys.FirstOrDefault(k => k.Equals(key, StringComparison.OrdinalIgnoreCase)) is { } file
                     && IsNetworkPath(value)) Add(file);
        }

        // The IdentityFile setting counts under the same name as -o IdentityFile; Add keeps one
        // entry.
        if (IsNetworkPath(ssh.IdentityFile)) Add("IdentityFile");
        // Read exactly as the launch passes them to ssh; an open quote is not launched at all.
        var args = SshLaunch.Split(ssh.ExtraArguments) ?? [];
        for (var i = 0; i < args.Count; i++)
        {
            var arg = args[i];
            // After "--" come the host and remote command, not options.
            if (arg == "--") break;
            // A lone "-" and words that are not options are passed over.
            if (arg.Length < 2 || arg[0] != '-') continue;
            // Flags may be grouped ("-vF cfg"); the first option that takes an argument ends the group.
            for (var j = 1; j < arg.Length; j++)
            {
                var flag = arg[j];
                // Flags without an argument are passed over; none of them is risky.
                if (!ShortWithArgument.Contains(flag)) continue;
                // The value is the rest of the group ("-Fcfg" gives "cfg") or the next argument,
                // which is then consumed so it is not read as options. With nothing left the value
                // is "".
                var value = j + 1 < arg.Length ? arg[(j + 1)..] : i + 1 < args.Count ? args[++i] : "";
                if (flag == 'o') Option(value);
                else if (RiskyShort.TryGetValue(flag, out var name)) Add(name);
                else if (flag == 'i' && IsNetworkPath(value)) Add("-i");
                break;
            }
        }
        return found;
    }

    /// <summary>
    /// Both slash forms, since Windows accepts either in a UNC path.
    /// </summary>
    private static bool IsNetworkPath(string path) =>
        path.StartsWith(@"\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal);
}

/// <summary>The approvals file: a JSON object of approval hashes by id.</summary>
public static class TrustFile
{
    /// <summary>The approvals kept in the file; none when it is missing or not readable as approvals
    /// (the only cost is being asked again).</summary>
    public static Dictionary<string, string> Load(string path)
    {
        // A file holding JSON null gives no approvals. Other errors, such as access denied, are
        // not caught here.
        try { return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllBytes(path)) ?? []; }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException or JsonException) { return []; }
    }

    /// <summary>
    /// Written through AtomicFile, so a failed save leaves the previous file as it was.
    /// </summary>
    public static void Save(string path, Dictionary<string, string> approved) =>
        AtomicFile.Write(path, JsonSerializer.SerializeToUtf8Bytes(approved, new JsonSerializerOptions { WriteIndented = true }));
}
