using MRemoteWin.Core;
using MRemoteWin.Views;
using System.Windows;

namespace MRemoteWin.Ssh;

/// Asks the user a question the ssh askpass helper needs answered.
internal static class AskPassDialog
{
    /// The typed answer, or null when the user cancelled.
    public static string? Ask(Window? owner, string connectionName, AskPassQuestion question)
    {
        var (clicked, answer) = PromptDialog.Show(
            owner, $"SSH — {ConnectionTrust.PromptText(connectionName)}", question.Prompt,
            [Strings.Ok, Strings.Cancel], question.IsSecret ? PromptInput.Password : PromptInput.Text);
        // Only button 0, Ok, returns the typed text; Cancel or closing the dialog gives null.
        return clicked == 0 ? answer : null;
    }
}
