using System.Windows;

namespace MRemoteWin.Views;

/// <summary>When a press on a row turns into a drag.</summary>
internal static class DragPolicy
{
    /// <summary>Once the pointer has moved past the system's drag distance on either axis.</summary>
    public static bool ShouldStart(Vector moved, Size threshold)
        => Math.Abs(moved.X) > threshold.Width || Math.Abs(moved.Y) > threshold.Height;
}
