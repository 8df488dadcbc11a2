using System;
using System.Threading.Tasks;

namespace MRemoteWin.Core;

/// <summary>A question ssh's askpass helper needs the user to answer; a secret one is typed hidden.</summary>
public sealed record AskPassQuestion(string Prompt, bool IsSecret);

/// <summary>
/// Answers the prompts ssh sends through mrm-askpass for one connection: ssh's own password
/// prompt gets the stored password once, everything else goes to the user.
/// </summary>
public sealed class AskPassResponder
{
    private readonly Func<string?> _storedPassword;
    private readonly Func<AskPassQuestion, Task<string?>> _askUser;
    private readonly string _passwordPrompt;
    /// <summary>
    /// Set once the stored password has gone out; from then on the same prompt goes to the user.
    /// </summary>
    private bool _passwordSent;

    private AskPassResponder(Func<string?> storedPassword, Func<AskPassQuestion, Task<string?>> askUser, string passwordPrompt)
    {
        _storedPassword = storedPassword;
        _askUser = askUser;
        // Both sides are trimmed, so a trailing blank or line end from ssh does not break the
        // match.
        _passwordPrompt = passwordPrompt.Trim();
    }

    /// <summary>
    /// A responder for one connection. <paramref name="passwordPrompt"/> is the prompt ssh shows for
    /// this user and host (<c>user@host's password:</c>); a jump host's prompt names another
    /// host, so it never gets the connection's password. The stored password is read when asked,
    /// so a vault locked meanwhile gives none.
    /// </summary>
    public static AskPassResponder ForConnection(SshOptions ssh, Func<string?> storedPassword,
        Func<AskPassQuestion, Task<string?>> askUser, string passwordPrompt) =>
        new(storedPassword, askUser, passwordPrompt);

    /// <summary>The answer to one prompt, or null when the user cancelled.</summary>
    public Task<string?> AnswerAsync(string prompt)
    {
        var text = prompt.Trim();
        // ssh lowercases the host name it puts in the prompt.
        if (string.Equals(text, _passwordPrompt, StringComparison.OrdinalIgnoreCase))
        {
            // A second ask means ssh refused the stored password: the user types one.
            if (!_passwordSent && _storedPassword() is { Length: > 0 } stored)
            {
                // Set before returning, so a repeat of this prompt after a refused password
                // reaches the user.
                _passwordSent = true;
                return Task.FromResult<string?>(stored);
            }
            // The user sees the prompt untrimmed, as ssh sent it.
            return _askUser(new AskPassQuestion(prompt, true));
        }
        // Key passphrase prompts are checked before the host-key test and are always typed hidden.
        if (text.Contains("passphrase", StringComparison.OrdinalIgnoreCase))
            return _askUser(new AskPassQuestion(prompt, true));
        // Host-key questions (yes/no/[fingerprint]) are answered in plain sight.
        if (text.Contains("(yes/no", StringComparison.OrdinalIgnoreCase))
            return _askUser(new AskPassQuestion(prompt, false));
        // Anything else is hidden only when it names a password, passcode or PIN; PIN is matched
        // case-sensitively, so a word such as "spin" does not count.
        return _askUser(new AskPassQuestion(prompt, IsSecretPrompt(text)));
    }

    /// <summary>Keyboard-interactive prompts say themselves whether they want a secret.</summary>
    private static bool IsSecretPrompt(string text) =>
        text.Contains("password", StringComparison.OrdinalIgnoreCase)
        || text.Contains("passcode", StringComparison.OrdinalIgnoreCase)
        || text.Contains("PIN", StringComparison.Ordinal);
}
