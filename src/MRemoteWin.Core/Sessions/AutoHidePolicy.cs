using System;

namespace MRemoteWin.Core;

/// <summary>
/// When the auto-hide connections drawer is open. It opens and closes by Toggle, and closes
/// itself a short while after the cursor has left it while nothing holds it (a dialog, a menu,
/// a drag). Until the cursor has been in it once it stays, so a drawer opened from the keyboard
/// or to show the logs is not snatched away. Times come from the caller's clock.
/// </summary>
public sealed class AutoHidePolicy
{
    /// <summary>How long the cursor may be away before the drawer closes.</summary>
    internal static readonly TimeSpan CloseDelay = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Set once the cursor has been over the drawer since it opened; until then Tick never closes
    /// it.
    /// </summary>
    private bool _entered;
    /// <summary>
    /// When the cursor left while nothing held the drawer; null while the cursor is inside or the
    /// drawer is held.
    /// </summary>
    private TimeSpan? _leftAt;

    public bool IsOpen { get; private set; }

    /// <summary>Raised when IsOpen changes.</summary>
    public event Action? Changed;

    /// <summary>Opens a closed drawer, closes an open one.</summary>
    /// <param name="now">The caller's clock. The close timer does not start here but when the cursor leaves.</param>
    public void Toggle(TimeSpan now)
    {
        if (IsOpen) { Close(); return; }
        // Reset on every opening, so a reopened drawer again waits for the cursor to arrive first.
        _entered = false;
        _leftAt = null;
        IsOpen = true;
        Changed?.Invoke();
    }

    /// <summary>Called often while open, with whether the cursor is over the drawer and whether something holds it open.</summary>
    public void Tick(TimeSpan now, bool cursorInside, bool held)
    {
        if (!IsOpen) return;
        if (cursorInside || held)
        {
            // Being held alone does not count as the cursor having entered.
            _entered |= cursorInside;
            _leftAt = null;
            return;
        }
        if (!_entered) return;
        // If the cursor left at 10.0 s, the first tick at or after 10.5 s closes the drawer; a
        // return before then clears the time.
        _leftAt ??= now;
        if (now - _leftAt >= CloseDelay) Close();
    }

    public void Close()
    {
        // Changed is raised only when the drawer really goes from open to closed.
        if (!IsOpen) return;
        IsOpen = false;
        Changed?.Invoke();
    }
}
