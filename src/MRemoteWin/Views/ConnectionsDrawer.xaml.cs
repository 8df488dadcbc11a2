using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Keyboard = System.Windows.Input.Keyboard;

namespace MRemoteWin.Views;

// A borderless window that hosts a side panel and slides it in and out.  Every frame of the
// slide places the window and clips it to the part of the panel that is on screen.
public partial class ConnectionsDrawer
{

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT
    {
        public int X, Y;
    }

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out POINT point);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int width, int height, uint flags);

    [DllImport("user32.dll")]
    private static extern int SetWindowRgn(nint hwnd, nint region, bool redraw);

    [DllImport("gdi32.dll")]
    private static extern nint CreateRectRgn(int left, int top, int right, int bottom);

    /// <summary>
    /// Keep the z-order and don't activate the window on every frame.
    /// </summary>
    private const uint NoZOrder = 4;
    private const uint NoActivate = 16;

    // Snappy and readable.
    private static readonly Duration SlideTime = TimeSpan.FromMilliseconds(200);

    public const double ShadowWidth = 16;

    // Bumped on every open and close, so a superseded slide stops.
    private int _slide;
    private Rect _rest;

    // The share of the panel on screen: 1 at rest, 0 hidden.
    private double _shown;

    private EventHandler? _frame;

    // The longest frame step counted, in ms, so a stalled frame doesn't jump the slide.
    private const double MaxStep = 20;

    public ConnectionsDrawer()
    {
        InitializeComponent();

        Grip.DragDelta += (_, e) => Resized?.Invoke(e.HorizontalChange);
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape) return;
            EscapePressed?.Invoke();
            e.Handled = true;
        };
    }

    /// <summary>Raised when Escape is pressed in the drawer.</summary>
    public event Action? EscapePressed;

    /// <summary>Dragging the grip: the width change in DIPs, handed back to wherever the drawer lives.</summary>
    public event Action<double>? Resized;

    /// <summary>The hosted ContentControl's content — set to a side's panel, or cleared, which hides the drawer.</summary>
    public object? Body
    {
        get => Host.Content;
        set
        {
            Host.Content = value;
            // Clearing hides at once, without a slide.
            if (value is null) Hide();
        }
    }

    /// <summary>Slide in to rest at <paramref name="pixels"/>.</summary>
    public void Open(Rect pixels)
    {
        _slide++;
        _rest = pixels;

        if (!IsVisible)
        {
            // Start fully hidden: clipped equals width, so the region is empty and nothing flashes
            // at rest when shown.
            _shown = 0;
            Apply();
            Show();
        }

        // Activation gives the drawer keyboard focus, which the Escape handler needs.
        Activate();
        Run(target: 1, done: null);
    }

    private void Run(double target, Action? done)
    {
        // Only one slide drives _shown, and a reversed slide starts from wherever the last one
        // stopped.
        if (_frame is not null) CompositionTarget.Rendering -= _frame;
        var from = _shown;
        var clock = Stopwatch.StartNew();
        var last = TimeSpan.Zero;
        var elapsed = 0.0;
        var token = _slide;

        _frame = (_, _) =>
        {
            if (token != _slide) return;
            var now = clock.Elapsed;
            // A 300 ms stall counts as only 20 ms, so the slide pauses instead of jumping ahead.
            elapsed += Math.Min((now - last).TotalMilliseconds, MaxStep);
            last = now;

            var t = Math.Min(1.0, elapsed / SlideTime.TimeSpan.TotalMilliseconds);
            // Ease out when opening and ease in when closing. At t = 0.5, opening gives 0.75 and
            // closing gives 0.25.
            double e = target > from ? 1 - (1 - t) * (1 - t) : t * t;
            _shown = from + (target - from) * e;
            Apply();

            if (t < 1) return;
            CompositionTarget.Rendering -= _frame;
            _frame = null;
            done?.Invoke();
        };
        CompositionTarget.Rendering += _frame;
    }

    /// <summary>
    /// One frame of the slide: the window is shifted by the hidden part of the panel and
    /// clipped to the part still on screen.
    /// </summary>
    private void Apply()
    {
        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).EnsureHandle();
        var width = (int)Math.Round(_rest.Width);
        // Hidden width: width 300 with _shown 0.25 hides 225, so the window moves 225 left and the
        // region keeps columns 225 to 300.
        var clipped = (int)Math.Round(width * (1 - _shown));

        SetWindowPos(hwnd, nint.Zero,
            (int)Math.Round(_rest.X) - clipped, (int)Math.Round(_rest.Y),
            width, (int)Math.Round(_rest.Height),
            NoZOrder | NoActivate);

        // With nothing hidden there is nothing to clip.
        SetWindowRgn(hwnd, clipped == 0 ? nint.Zero : CreateRectRgn(clipped, 0, width, (int)Math.Round(_rest.Height)),
            redraw: true);
    }

    /// <summary>Track a new resting rect (the grip resized the panel) without replaying the slide.</summary>
    public void Place(Rect pixels)
    {
        _rest = pixels;
        Apply();
    }

    /// <summary>Whether the cursor is over the fully shown panel.</summary>
    public bool ContainsCursor()
    {
        if (!IsVisible || _shown < 1 || !GetCursorPos(out var p)) return false;
        return p.X >= _rest.Left && p.X < _rest.Right && p.Y >= _rest.Top && p.Y < _rest.Bottom;
    }

    /// <summary>Slide out, then call <paramref name="done"/>.</summary>
    public void Close(Action done)
    {
        // Already hidden with no slide running, so there is nothing to animate.
        if (!IsVisible || (_shown == 0 && _frame is null))
        {
            done();
            return;
        }
        _slide++;
        Run(target: 0, done: done);
    }
}
