using System;
using System.Collections.Generic;
using System.Linq;

namespace MRemoteWin.Core;

/// <summary>
/// The External App commands the user has let run: one approval per connection for one exact
/// command (executable and arguments); another command asks again.
/// </summary>
public sealed class ExternalAppApprovals(Func<Dictionary<string, string>> load, Action<Dictionary<string, string>> save)
{
    private Dictionary<string, string>? _approved;

    /// <summary>Approvals that last only as long as the program runs (the test store's).</summary>
    public static ExternalAppApprovals InMemory() => new(() => [], _ => { });

    /// <summary>
    /// Loaded on first use and then kept; the store is not read again.
    /// </summary>
    private Dictionary<string, string> Approved => _approved ??= load();

    /// <summary>Whether this exact command was approved for the connection.</summary>
    public bool IsApproved(ConnectionItem item, ExternalToolLaunch launch) =>
        Approved.TryGetValue(item.Id.ToString("D"), out var hash) && hash == Fingerprint(launch);

    /// <summary>Approves this exact command for the connection (replacing an earlier one), and saves.</summary>
    public void Approve(ConnectionItem item, ExternalToolLaunch launch)
    {
        // One approval per connection: approving another command replaces the earlier one, so
        // going back to it asks again.
        Approved[item.Id.ToString("D")] = Fingerprint(launch);
        save(Approved);
    }

    /// <summary>
    /// The executable comes first and all parts are joined by '\0', so ["a b"] and ["a","b"]
    /// differ. The arguments are the filled ones, so a changed host asks again too.
    /// </summary>
    private static string Fingerprint(ExternalToolLaunch launch) =>
        ConnectionTrust.Hash(string.Join('\0', launch.Arguments.Prepend(launch.Executable)));
}
