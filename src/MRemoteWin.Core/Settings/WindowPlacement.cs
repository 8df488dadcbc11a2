using System;
using System.IO;
using System.Text.Json;
using MRemoteWin.Core;

namespace MRemoteWin.Platform;

/// <summary>The main window's last normal (restored) geometry plus the splitter widths,
/// persisted outside the encrypted vault: a plain UI convenience of the same class as
/// window placement generally, readable before the master password is known. Normal
/// bounds survive maximization so restoring returns to a sensible small rectangle rather
/// than the monitor-sized one a maximized Bounds would carry.</summary>
internal sealed record WindowPlacement ( double Left, double Top,
        double Width, double Height, bool Maximized,
        double TreeWidth, double PropertiesHeight,
        bool SidebarAutoHide )
{
    public static WindowPlacement? Load(string path)
    {
        try
        {
            // Null, whether from an unreadable file or a JSON null, means there is no usable
            // placement.
            return JsonSerializer.Deserialize<WindowPlacement>(File.ReadAllBytes(path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>Write is best-effort but atomic (AtomicFile.Write): best-effort never
    /// blocks the user, and a placement that cannot be persisted costs nothing the next
    /// launch cannot redo.</summary>
    public void Save(string path)
    {
        try
        {
            AtomicFile.Write(path, JsonSerializer.SerializeToUtf8Bytes(this));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Placement is a convenience, never the app
        }
    }

    /// <summary>Brings the restored geometry back on-screen if it no longer fits the
    /// screen area given by <paramref name="left"/>, <paramref name="top"/>,
    /// <paramref name="width"/> and <paramref name="height"/>. Width and height are shrunk
    /// to that area, never enlarged. A rectangle that no longer has a grabbable part on it,
    /// or whose top has drifted above its top edge, is centred on it instead. The tree
    /// splitter is always clamped between 200 and half the area's width.</summary>
    public WindowPlacement ClampTo ( double left , double top , double width , double height )
    {
        // The size is shrunk before the visibility test, so the test and the centring both use the
        // size the window will actually get.
        var w = Math.Min(Width, width);
        var h = Math.Min(Height, height);
        // Centres when less than 100 of its width shows at the left or right edge, when the top
        // sits over 10 above the area, or when it sits within 40 of the bottom. Example: area
        // 0,0,1920,1080, Left 1850, Width 800: 1850+100 >= 1920, so Left becomes (1920-800)/2 =
        // 560. The area must be at least 400 wide, or Math.Clamp throws because its bounds cross.
        return (Left + w - 100 <= left || Left + 100 >= left + width || Top < top - 10 || Top + 40 >= top + height)
                ? this with { Left = left + ( width - w ) / 2 ,
                        Top = top + ( height - h ) / 2 ,
                        Width = w, Height = h,
                        TreeWidth = Math.Clamp(TreeWidth, 200, width / 2) }
                : this with { Width = w , Height = h , TreeWidth = Math.Clamp(TreeWidth, 200, width / 2) };
    }
}
