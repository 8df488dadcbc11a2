/*
 * Builds the trust prompt's title and message: one paragraph per risk, separated by blank lines
 * and ending with the footer. Quoted user text passes through ConnectionTrust.PromptText with a
 * limit of 80 for the name and 300 elsewhere.
 */
using MRemoteWin.Core;

namespace MRemoteWin.ViewModels;

/// <summary>
/// Words shown when a running item quotes something it would execute or resolve on this
/// machine.
/// </summary>
public static class TrustPromptText
{
    public static (string Title, string Message) Build(
        ConnectionItem item, IReadOnlyList<ConnectionRisk> risks)
    {
        // An executable-command risk lists its options, then adds extra SSH arguments and the
        // identity file on their own lines only when non-empty; unlisted kinds fall back to the
        // certificate text.
        var reasons = risks.Select<ConnectionRisk, string>(risk => risk.Kind switch
        {
            RiskKind.ExecutableCommand =>
                string.Format(Strings.TrustSsh,
                              ConnectionTrust.PromptText(string.Join(", ", risk.Options), 300))
                + (item.Ssh.ExtraArguments.Length > 0
                    ? "\n" + string.Format(Strings.TrustSshArguments,
                                           ConnectionTrust.PromptText(item.Ssh.ExtraArguments, 300))
                    : "")
                + (item.Ssh.IdentityFile.Length > 0
                    ? "\n" + Strings.SshIdentityFile + ": "
                      + ConnectionTrust.PromptText(item.Ssh.IdentityFile, 300)
                    : ""),
            RiskKind.FolderShare => Strings.TrustDrives,
            RiskKind.SmartCard => Strings.TrustSmartCards,
            _ => Strings.TrustCertificate
        });

        return (string.Format(Strings.TrustTitle, ConnectionTrust.PromptText(item.Name, 80)),
                string.Join("\n\n", reasons.Append(Strings.TrustFooter)));
    }
}
