namespace MRemoteWin.Rdp;

/// <summary>
/// Decides what an RDP disconnect notification means, which is not what the
/// notification is named: <c>OnDisconnected</c> fires both when the user ends
/// the session and for failures, so its name says nothing about how to react.
/// </summary>
public static class RdpDisconnect
{
    /// <summary>
    /// The user ended the session: the disconnect reason is 1, or the
    /// extended reason reports a disconnect or log-off by the user.  Such a
    /// tab must not be reopened.
    /// </summary>
    public static bool EndedByUser(int reason, int extendedReason) =>
        reason == 1 ||
        extendedReason is 11 or 12;

    /// <summary>
    /// Another connection took the session over; reconnecting from here
    /// would only compete with it.
    /// </summary>
    public static bool TakenOver(int extendedReason) => extendedReason == 5;

    /// <summary>
    /// Text shown for a disconnect. A supplied description wins and is trimmed; a null, empty or
    /// whitespace-only one falls back to the numeric reason formatted through
    /// Strings.RdpReasonCode.
    /// </summary>
    public static string Describe(int reason, string? description) =>
        !string.IsNullOrWhiteSpace(description)
            ? description.Trim()
            : string.Format(Strings.RdpReasonCode, reason);
}
