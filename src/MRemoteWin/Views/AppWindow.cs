using System.Windows;
using System.Windows.Input;

namespace MRemoteWin.Views;

/// <summary>The base of the app's dialog windows.</summary>
/// <remarks>
/// It draws nothing itself: the chrome comes from the <c>AppWindowStyle</c> template. This class is
/// what a window needs from it -- drag by the template's <c>PART_Header</c>, fade a card in, and
/// answer Escape by closing.
/// </remarks>
public class AppWindow : Window
{
    /// <summary>
    /// CardHost.Show sets this before the card is shown. OnContentRendered reads it, so only
    /// windows shown through CardHost fade in.
    /// </summary>
    public static readonly DependencyProperty IsCardProperty = DependencyProperty.Register(
        nameof(IsCard), typeof(bool), typeof(AppWindow), new PropertyMetadata(false));

    public bool IsCard { get => (bool)GetValue(IsCardProperty); set => SetValue(IsCardProperty, value); }

    public AppWindow()
    {
        // FindResource throws when the key is missing, so AppWindowStyle must be in the
        // application's resources before any AppWindow is constructed.
        Style = (Style)Application.Current.FindResource("AppWindowStyle");

        CommandBindings.Add(new CommandBinding(SystemCommands.CloseWindowCommand, (_, _) => Close()));
        // Escape only raises the command; the binding above turns it into Close. Every AppWindow
        // therefore closes on Escape, including a prompt with a single button.
        InputBindings.Add(new KeyBinding(SystemCommands.CloseWindowCommand, Key.Escape, ModifierKeys.None));
    }

    /// <summary>Fades and scales a card in when its content is first rendered.</summary>
    protected override void OnContentRendered(EventArgs e)
    {
        base.OnContentRendered(e);

        // Without IsCard, or without a PART_Root in the template, the card simply appears
        // unanimated.
        if (!IsCard || GetTemplateChild("PART_Root") is not FrameworkElement root)
            return;

        // Users who turned off client area animation in Windows get the card without it.
        if (!SystemParameters.ClientAreaAnimation) return;

        var ease = new System.Windows.Media.Animation.CubicEase
        {
            EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut,
        };
        var time = TimeSpan.FromMilliseconds(180);

        var scale = new System.Windows.Media.ScaleTransform(0.97, 0.97);

        // Scaling from the centre makes the card grow evenly outward instead of from its top-left
        // corner.
        root.RenderTransformOrigin = new Point(0.5, 0.5);
        root.RenderTransform = scale;

        root.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, 1, time)
        {
            EasingFunction = ease,
        });

        scale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty,
            new System.Windows.Media.Animation.DoubleAnimation(0.97, 1, time) { EasingFunction = ease });
        scale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty,
            new System.Windows.Media.Animation.DoubleAnimation(0.97, 1, time) { EasingFunction = ease });
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();

        if (GetTemplateChild("PART_Header") is not UIElement header)
            return;

        header.MouseLeftButtonDown += (_, e) =>
        {
            // DragMove throws unless the left button is down, and a second click of a double-click
            // must not start another drag.
            if (e.ClickCount == 1 && e.ButtonState == MouseButtonState.Pressed) DragMove();
        };
    }
}
