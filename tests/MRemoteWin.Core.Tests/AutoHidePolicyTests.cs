/*
 * Tests the drawer's auto-hide policy by feeding it explicit timestamps instead of a clock. It
 * also tests a window placement record: its save and load round trip, its clamping to a screen
 * rectangle, and its handling of a broken file.
 */
using MRemoteWin.Core;

namespace MRemoteWin.Core.Tests;

public class AutoHidePolicyTests
{
    private static TimeSpan Ms(int ms) => TimeSpan.FromMilliseconds(ms);

    [Fact]
    public void DrawerClosesAWhileAfterTheCursorLeavesUnlessHeld()
    {
        // The Changed handler counts every open and close, so the test can check that a no-op
        // Close raises nothing.
        var policy = new AutoHidePolicy();
        var changes = 0;
        policy.Changed += () => changes++;

        policy.Toggle(Ms(0));
        Assert.True(policy.IsOpen);
        policy.Tick(Ms(5000), cursorInside: false, held: false);
        Assert.True(policy.IsOpen);                        // the cursor has not been in yet

        policy.Tick(Ms(5100), cursorInside: true, held: false);
        policy.Tick(Ms(5200), cursorInside: false, held: false);   // left
        policy.Tick(Ms(5600), cursorInside: false, held: false);
        Assert.True(policy.IsOpen);
        policy.Tick(Ms(5650), cursorInside: true, held: false);    // back in: the wait starts over
        policy.Tick(Ms(5700), cursorInside: false, held: false);
        policy.Tick(Ms(6100), cursorInside: false, held: false);
        Assert.True(policy.IsOpen);

        policy.Tick(Ms(6150), cursorInside: false, held: true);    // a menu holds it
        policy.Tick(Ms(9000), cursorInside: false, held: true);
        Assert.True(policy.IsOpen);
        // The wait restarts when the hold ends. With the release at 9100 the drawer is still open
        // at 9599 and closes at 9600, 500 ms later. The two changes counted so far are the open at
        // 0 and this close.
        policy.Tick(Ms(9100), cursorInside: false, held: false);
        policy.Tick(Ms(9599), cursorInside: false, held: false);
        Assert.True(policy.IsOpen);
        policy.Tick(Ms(9600), cursorInside: false, held: false);
        Assert.False(policy.IsOpen);
        Assert.Equal(2, changes);

        // The count goes from 2 to 4: this open, then the toggle at 10200 that closes it. The
        // later Close on a closed drawer adds nothing.
        policy.Toggle(Ms(10000));
        policy.Tick(Ms(10100), cursorInside: true, held: false);
        policy.Toggle(Ms(10200));                          // toggling an open drawer closes it
        Assert.False(policy.IsOpen);
        policy.Close();                                    // already closed: no change
        Assert.Equal(4, changes);
        policy.Toggle(Ms(11000));                          // a fresh open waits for the cursor again
        policy.Tick(Ms(20000), cursorInside: false, held: false);
        Assert.True(policy.IsOpen);
    }

    [Fact]
    public void WindowPlacementIsKeptAndPulledBackOntoTheScreen()
    {
        // A fresh temporary directory keeps the test's file apart from others and is deleted in
        // finally.
        var path = Path.Combine(Directory.CreateTempSubdirectory("mrm-window-").FullName, "window.json");
        try
        {
            var placed = new Platform.WindowPlacement(100, 100, 800, 600, true, 100, 250, true);
            placed.Save(path);
            Assert.Equal(placed, Platform.WindowPlacement.Load(path));
            // On screen it stays, the tree splitter kept between 200 and half the width.
            Assert.Equal(placed with { TreeWidth = 200 }, placed.ClampTo(0, 0, 1920, 1080));
            // Off every screen, or too large: shrunk and centred.
            Assert.Equal(placed with { Left = 560, Top = 240, TreeWidth = 200 }, (placed with { Left = 5000 }).ClampTo(0, 0, 1920, 1080));
            // Moved to left 5000, the 800 by 600 window is centred: left is (1920 − 800) / 2 = 560
            // and top is (1080 − 600) / 2 = 240. Here at 3000 by 2000 it is larger than the
            // screen, so it becomes the screen's own 1920 by 1080 at 0, 0.
            Assert.Equal((0d, 0d, 1920d, 1080d), (placed with { Width = 3000, Height = 2000, Top = -500 }).ClampTo(0, 0, 1920, 1080)
                is var big ? (big.Left, big.Top, big.Width, big.Height) : default);
            // A file holding only "[" is broken JSON. Load returns null for it instead of
            // throwing.
            File.WriteAllText(path, "[");
            Assert.Null(Platform.WindowPlacement.Load(path));
        }
        finally { Directory.Delete(Path.GetDirectoryName(path)!, true); }
    }
}
