using MRemoteWin.Core;

namespace MRemoteWin.Views;

/// <summary>
/// Presentation wrapper for one SFTP entry. Raw file and folder names are
/// untrusted bytes, so every display value is stripped of terminal controls and
/// bounded before it reaches the browser.
/// </summary>
internal sealed record SftpEntryView(SftpEntry Entry)
{
    public SftpEntry Entry { get; init; } = Entry;

    public string Name => ConnectionTrust.PromptText(Entry.Name, 500);

    /// <summary>
    /// A missing size shows a dash; 1234567 shows as "1,234,567 B" with the current culture's
    /// separators.
    /// </summary>
    public string Size => Entry.Size switch
    {
        { } bytes => $"{bytes:N0} B",
        _ => "—"
    };

    /// <summary>
    /// Anything neither folder nor file gets the other label.
    /// </summary>
    public string Kind => Entry.IsDirectory ? Strings.SftpFolder : (Entry.IsFile ? Strings.SftpFile : Strings.SftpOther);
}
