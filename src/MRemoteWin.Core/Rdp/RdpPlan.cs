using System;
using System.Globalization;
using MRemoteWin.Core;

namespace MRemoteWin.Rdp;

/// <summary>
/// The seam at which an RDP <see cref="ConnectionItem"/> is reduced to a flat,
/// scalar document.
/// </summary>
public sealed record RdpPlan(
    string Server,
    int Port,
    string UserName,
    string Domain,
    string Password,
    int Width,
    int Height,
    int ColorDepth,
    bool SmartSizing,
    bool FullScreen,
    bool Resizable,
    bool RedirectClipboard,
    bool RedirectDrives,
    int AudioMode,
    bool ConnectToConsole,
    int AuthenticationLevel,
    string GatewayHost,
    uint DesktopScaleFactor,
    uint DeviceScaleFactor,
    string KeyboardLayout,
    bool Nla = true,
    int PerformanceFlags = 0,
    bool CacheBitmaps = true,
    bool RedirectPrinters = false,
    bool RedirectSmartCards = false,
    string LoadBalanceInfo = "",
    int IdleMinutes = 0)
{
    // The MSTSC PerformanceFlags bits that a profile's check boxes are
    // folded into.
    public const int DisableWallpaper = 0x1;
    /// <summary>
    /// The wallpaper and theme bits are set when the profile turns those off, the other two when it
    /// turns them on. Everything off gives 0x9; everything on gives 0x180.
    /// </summary>
    public const int DisableThemes = 0x8;
    public const int EnableFontSmoothing = 0x80;
    public const int EnableDesktopComposition = 0x100;

    /// <summary>
    /// Folds a profile's wallpaper, theme, font smoothing and desktop
    /// composition settings into one PerformanceFlags number.
    /// </summary>
    public static int Performance(RdpSettings rdp) =>
        (rdp.DisplayWallpaper ? 0 : DisableWallpaper) |
        (rdp.DisplayThemes ? 0 : DisableThemes) |
        (rdp.FontSmoothing ? EnableFontSmoothing : 0) |
        (rdp.DesktopComposition ? EnableDesktopComposition : 0);

    /// <summary>
    /// Width and height are the pane's size in pixels. dpiScale is the display scale, for example
    /// 1.5 for 150 %.
    /// </summary>
    public static RdpPlan From(
        ConnectionItem item,
        ResolvedCredentials credentials,
        int width,
        int height,
        double dpiScale)
    {
        var rdp = item.Rdp;

        // With High DPI off on a scaled display and no fixed resolution, the
        // size asked for is the pane's size divided by the scale, and smart
        // sizing stretches the session back over the pane.
        var scaled = !rdp.HighDpi && dpiScale > 1.0 && RdpResolutions.FixedSize(rdp.Resolution) is null;
        // A 1920×1080 pane at 1.5 asks for 1280×720, with smart sizing on.
        if (scaled)
        {
            (width, height) = ((int)Math.Round(width / dpiScale), (int)Math.Round(height / dpiScale));
        }

        // A fixed resolution overrides the pane. Otherwise FitSize clamps both sides to 200–8192
        // and clears the low bit of the width, so 1281 becomes 1280.
        var (w, h) = RdpResolutions.FixedSize(rdp.Resolution) ?? FitSize(width, height);

        // High DPI widens the reported scale, capped at what the protocol
        // offers; below that cap the remote session lays itself out at a
        // genuine size instead of being scaled up afterwards.
        var physical = rdp.HighDpi ? (uint)Math.Clamp(Math.Round(dpiScale * 100), 100, 500) : 100;
        // The device factor snaps to 100, 140 or 180: scale 1.5 gives 150 and 140, scale 2.0 gives
        // 200 and 180. With High DPI off both factors stay 100.
        var device = physical >= 180 ? 180u : physical >= 140 ? 140u : 100u;

        // AudioMode 0 plays sound here, 1 at the remote and 2 nowhere. AuthenticationLevel 0
        // connects despite certificate problems, 2 warns. The layout is eight hex digits, so 0x409
        // becomes "00000409".
        return new RdpPlan(
            Server: item.Host,
            Port: item.Port,
            UserName: credentials.Username,
            Domain: credentials.Domain,
            Password: credentials.Password,
            Width: w,
            Height: h,
            ColorDepth: rdp.ColorDepth,
            SmartSizing: rdp.Resolution == RdpResolution.SmartSize || scaled,
            FullScreen: rdp.Resolution == RdpResolution.Fullscreen,
            Resizable: rdp.Resolution == RdpResolution.Fit,
            RedirectClipboard: rdp.RedirectClipboard,
            RedirectDrives: rdp.RedirectDrives,
            AudioMode: rdp.RedirectSound ? 0 : rdp.SoundAtRemote ? 1 : 2,
            ConnectToConsole: rdp.ConnectToConsole,
            AuthenticationLevel: rdp.IgnoreCertificate ? 0 : 2,
            GatewayHost: rdp.GatewayHost,
            DesktopScaleFactor: physical,
            DeviceScaleFactor: device,
            KeyboardLayout: rdp.KeyboardLayout.ToString("X8", CultureInfo.InvariantCulture),
            Nla: rdp.Nla,
            PerformanceFlags: Performance(rdp),
            CacheBitmaps: rdp.CacheBitmaps,
            RedirectPrinters: rdp.RedirectPrinters,
            RedirectSmartCards: rdp.RedirectSmartCards,
            LoadBalanceInfo: rdp.LoadBalanceInfo,
            IdleMinutes: Math.Max(0, rdp.IdleMinutes));
    }

    /// <summary>
    /// The RDP wire constraints, which also bound what MSTSC will draw.
    /// Width must be even.
    /// </summary>
    public static (int Width, int Height) FitSize(int width, int height) =>
        (Math.Clamp(width, 200, 8192) & ~1, Math.Clamp(height, 200, 8192));

    /// <summary>
    /// The size in millimetres of a run of pixels at the given scale factor.
    /// The factor is a percentage, so one inch is <c>96 * factor / 100</c>
    /// pixels.
    /// </summary>
    public static uint PhysicalMillimetres(int pixels, uint scaleFactor) =>
        (uint)Math.Round(pixels / (96.0 * scaleFactor / 100.0) * 25.4);
}
