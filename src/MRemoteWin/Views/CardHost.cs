using System.Windows;
using System.Windows.Media;

namespace MRemoteWin.Views;

/// <summary>Shows a window modally over its owner, with the owner dimmed while it is up.</summary>
/// <remarks>
/// The dim is a borderless, non-activating window that covers exactly its owner's bounds (or the
/// work area while the owner is maximized) and follows it for as long as the card is shown.
/// </remarks>
public static class CardHost
{
    /// <summary>The rectangle the dim covers: the work area when the owner is maximized, otherwise the owner's bounds.</summary>
    public static Rect DimBounds(Rect owner, Rect? maximizedArea) => maximizedArea ?? owner;

    /// <summary>Shows <paramref name="card"/> the way every card here is shown.</summary>
    /// <remarks>
    /// Without a usable owner the card is centred on the screen and shown without a dim.
    /// </remarks>
    public static bool? Show(Window card, Window? owner)
    {
        if (card is AppWindow app) app.IsCard = true;

        // An owner that is unloaded, hidden or minimised has no on-screen rectangle to dim, so the
        // card is shown alone.
        if (owner is null || !owner.IsLoaded || !owner.IsVisible || owner.WindowState == WindowState.Minimized)
        {
            card.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            return card.ShowDialog();
        }

        // Owner must be set before ShowDialog for CenterOwner to have something to centre on.
        card.Owner = owner;
        card.WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // The dim is owned by the same window as the card, so it stays above the owner. Because it
        // is not activated, it never takes focus from the card.
        var dim = new Window
        {
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            ShowActivated = false,
            Focusable = false,

            Background = new SolidColorBrush(Color.FromArgb(0x61, 0x14, 0x16, 0x1A)),
            Owner = owner,
        };

        // Bounds are set before the first Show so the dim never flashes at a default position.
        Track();

        // Follows the owner as it moves, resizes or changes state while the card is up.
        void Track()
        {
            // ActualWidth and ActualHeight are the rendered size. While maximized, the work area
            // is used instead of the window's own edges.
            var bounds = DimBounds(
                new Rect(owner.Left, owner.Top, owner.ActualWidth, owner.ActualHeight),
                owner.WindowState == WindowState.Maximized ? SystemParameters.WorkArea : null);

            dim.Left = bounds.Left;
            dim.Top = bounds.Top;
            dim.Width = bounds.Width;
            dim.Height = bounds.Height;
        }

        EventHandler followMoveOrState = (_, _) => Track();
        SizeChangedEventHandler followResize = (_, _) => Track();

        owner.LocationChanged += followMoveOrState;
        owner.SizeChanged += followResize;
        owner.StateChanged += followMoveOrState;
        dim.Show();

        // The finally runs even if ShowDialog throws, so the owner never keeps handlers that point
        // at a closed dim.
        try
        {
            return card.ShowDialog();
        }
        finally
        {
            owner.LocationChanged -= followMoveOrState;
            owner.SizeChanged -= followResize;
            owner.StateChanged -= followMoveOrState;
            dim.Close();

            // A window shown without activating leaves its owner with the keyboard when it closes;
            // a consequence of ShowActivated = false, not a second decision.
            owner.Activate();
        }
    }
}
