// Stand-in for WPF-UI (Wpf.Ui): the few controls the program uses, as plain WPF controls.
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]

namespace Wpf.Ui.Controls;

/// <summary>Stand-in for WPF-UI's window: a plain WPF window.</summary>
public class FluentWindow : Window
{
}

/// <summary>Stand-in for WPF-UI's title bar: shows its Header and lets the window be dragged by it.</summary>
public class TitleBar : System.Windows.Controls.ContentControl
{
    public static readonly DependencyProperty HeaderProperty =
        DependencyProperty.Register(nameof(Header), typeof(object), typeof(TitleBar),
            new PropertyMetadata(null, (d, e) => ((TitleBar)d).Content = e.NewValue));

    public object? Header
    {
        get => GetValue(HeaderProperty);
        set => SetValue(HeaderProperty, value);
    }

    protected override void OnMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        if (!e.Handled && e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
            Window.GetWindow(this)?.DragMove();
    }
}

/// <summary>Stand-in for WPF-UI's appearance of a button.</summary>
public enum ControlAppearance
{
    Primary,
    Secondary,
}

/// <summary>Stand-in for WPF-UI's button: a WPF button that carries its Appearance.</summary>
public class Button : System.Windows.Controls.Button
{
    public ControlAppearance Appearance { get; set; } = ControlAppearance.Secondary;
}
