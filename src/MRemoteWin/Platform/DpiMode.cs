using System.Runtime.InteropServices;

namespace MRemoteWin.Platform;

/// <summary>Whether Windows stretches this window's rendering on a zoomed display.
///
/// Default off, because Per-Monitor-Aware is the correct behaviour; the stretched
/// mode runs the process DPI-unaware so Windows scales its output.</summary>
internal static class DpiMode
{
    // DPI_AWARENESS_CONTEXT values, negative sentinels in the Win32 headers.
    static readonly nint Unaware = -1;
    static readonly nint PerMonitorV2 = -4;

    [DllImport("user32.dll")]
    static extern bool SetProcessDpiAwarenessContext(nint context);

    [DllImport("shcore.dll")]
    static extern int SetProcessDpiAwareness(int awareness);

    /// <summary>The choice this process started with. DPI awareness is set once per
    /// process, so this is a process-lifetime value.</summary>
    public static bool StretchedAtLaunch { get; private set; }

    /// <summary>Must run before <b>anything</b> realizes the UI. Tries the per-process
    /// awareness context first and falls back to SHCore's older API where that entry
    /// point is missing or the call did not succeed.</summary>
    public static void Apply(bool stretched)
    {
        // Recorded before any call, so it holds the requested mode even when every call below
        // fails.
        StretchedAtLaunch = stretched;
        try
        {
            // False means the call did not take effect, and the SHCore path below is tried
            // instead.
            if (SetProcessDpiAwarenessContext(stretched ? Unaware : PerMonitorV2))
            {
                return;
            }
        }
        catch (EntryPointNotFoundException)
        {
            // Older Windows: no such entry point.
        }
        try
        {
            // 0 is PROCESS_DPI_UNAWARE and 2 is PROCESS_PER_MONITOR_DPI_AWARE, the older
            // per-monitor mode. The returned HRESULT is ignored.
            SetProcessDpiAwareness(stretched ? 0 : 2);
        }
        catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException)
        {
            // No SHCore at all: nothing left to try.
        }
    }
}
