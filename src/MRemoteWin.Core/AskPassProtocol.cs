using System;
using System.Text;

namespace MRemoteWin.Core;

/// <summary>
/// Line protocol of the SSH_ASKPASS helper: the helper sends one request line ending in
/// '\n' over the named pipe and reads one response line back. All text travels
/// Base64-encoded, so no prompt or answer content can collide with the framing.
/// </summary>
public static class AskPassProtocol
{
    internal static readonly UTF8Encoding Utf8 = new(encoderShouldEmitUTF8Identifier: false);

    /// <summary>Request line for a password prompt. Not localized: it is a wire format.</summary>
    public static string Request(string prompt)
        => "ASK " + Convert.ToBase64String(Utf8.GetBytes(prompt));

    public static bool TryParseRequest(string? line, out string prompt)
        => TryDecode(line, "ASK ", out prompt);

    /// <summary>
    /// A null answer becomes CANCEL, while an empty answer still sends "OK " with empty Base64, so
    /// the two stay distinct.
    /// </summary>
    public static string Answer(string? answer)
        => answer is null ? "CANCEL" : "OK " + Convert.ToBase64String(Utf8.GetBytes(answer));

    public static bool TryParseAnswer(string? line, out string? answer)
    {
        answer = null;
        // Returns true with a null answer, so callers can tell a decline from a malformed line,
        // which returns false.
        if (line == "CANCEL") return true;   // user declined: helper exits non-zero
        if (!TryDecode(line, "OK ", out var text)) return false;
        answer = text;
        return true;
    }

    private static bool TryDecode(string? line, string prefix, out string text)
    {
        text = "";
        if (line is null || !line.StartsWith(prefix, StringComparison.Ordinal)) return false;
        try
        {
            // Malformed Base64 returns false with text empty. Invalid UTF-8 decodes to replacement
            // characters rather than throwing.
            text = Utf8.GetString(Convert.FromBase64String(line[prefix.Length..]));
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
