namespace MRemoteWin.Core;

/// <summary>What <see cref="RfbClient.Receive"/> found in the server's bytes, in the order it came.</summary>
public abstract record RfbEvent
{
    /// <summary>
    /// The private constructor allows only the nested records below as cases, so a switch over them
    /// can list every case.
    /// </summary>
    private RfbEvent() { }

    /// <summary>The handshake is done and the desktop's size is known; the first update is on its way.</summary>
    public sealed record Ready(string Name, int Width, int Height) : RfbEvent;

    /// <summary>The server changed the desktop's size; <see cref="RfbClient.Pixels"/> is a new, black desktop.</summary>
    public sealed record Resized(int Width, int Height) : RfbEvent;

    /// <summary>A rectangle of <see cref="RfbClient.Pixels"/> holds new pixels.</summary>
    public sealed record Updated(int X, int Y, int Width, int Height) : RfbEvent;

    /// <summary>
    /// The server asked for a beep; it carries no data.
    /// </summary>
    public sealed record Bell : RfbEvent;

    /// <summary>Text the server put on its clipboard.</summary>
    public sealed record Clipboard(string Text) : RfbEvent;

    /// <summary>The session cannot go on; the client reads nothing more.</summary>
    public sealed record Failed(RfbFailure Failure) : RfbEvent;
}

/// <summary>Why an RFB session ended, in words for the user.</summary>
public sealed record RfbFailure(string Message);
