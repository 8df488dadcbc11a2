using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;

namespace MRemoteWin.Platform;

/// <summary>"Clears after 30s" made literal for copied secrets.
/// Alongside the text, the copy carries `ExcludeClipboardContentFromMonitorProcessing`,
/// `CanIncludeInClipboardHistory` and `CanUploadToCloudClipboard`, so clipboard monitors,
/// clipboard history and the cloud clipboard leave the secret alone.
///
/// The 30-second clear bounds the rest: it fires only if the clipboard is still ours
/// (same sequence number), so it never wipes something the user copied after.</summary>
public static class SecretClipboard
{
    public static readonly TimeSpan ClearAfter = TimeSpan.FromSeconds(30);

    // The pending clear; a new copy restarts it
    static DispatcherTimer? _timer;

    public static bool Copy(string secret)
    {
        var data = new DataObject();
        data.SetText(secret, TextDataFormat.UnicodeText);
        data.SetData("ExcludeClipboardContentFromMonitorProcessing", new MemoryStream(new byte[4]));
        // A DWORD of 0 opts this copy out of clipboard history; the next line opts it out of cloud
        // upload the same way.
        data.SetData("CanIncludeInClipboardHistory", new MemoryStream(BitConverter.GetBytes(0)));
        data.SetData("CanUploadToCloudClipboard", new MemoryStream(BitConverter.GetBytes(0)));
        try
        {
            // `true` leaves the data on the clipboard after this process exits. A secret copied
            // just before exit then outlives the timer that would clear it.
            Clipboard.SetDataObject(data, true);
        }
        catch (ExternalException)
        {
            // Another process holds the clipboard open: nothing was put anywhere, so there
            // is nothing to clear either. False is the caller's cue.
            return false;
        }

        // Read right after the set; any later clipboard write changes this number.
        var sequence = GetClipboardSequenceNumber();
        // Only the newest copy's 30 seconds count; the previous pending clear is dropped.
        _timer?.Stop();
        // A DispatcherTimer ticks on the thread that created it, so Copy has to run on the UI
        // thread.
        _timer = new DispatcherTimer { Interval = ClearAfter };
        _timer.Tick += (_, _) =>
        {
            // A DispatcherTimer repeats until stopped; this makes the clear fire once.
            _timer?.Stop();
            _timer = null;
            if (GetClipboardSequenceNumber() != sequence)
            {
                return; // the user's own clipboard now; leave it
            }
            try
            {
                Clipboard.Clear();
            }
            catch (ExternalException)
            {
                // Cannot empty it right now and will not retry; the copy already succeeded
            }
        };
        _timer.Start();
        return true;
    }

    [DllImport("user32.dll")]
    static extern uint GetClipboardSequenceNumber();
}
