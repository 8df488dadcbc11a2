using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using MRemoteWin.ViewModels;

namespace MRemoteWin.Terminal;

/// <summary>
/// A shortcut of the program that stands aside for a terminal: while a <see cref="TerminalView"/>
/// has the keyboard, the keys <see cref="Shortcut.BelongsToTerminal"/> gives it (Ctrl+C, Ctrl+R...)
/// reach the remote shell instead.
/// </summary>
public sealed class AppKeyGesture(Key key, ModifierKeys modifiers) : KeyGesture(key, modifiers)
{
    /// <inheritdoc/>
    public override bool Matches(object targetElement, InputEventArgs inputEventArgs)
        => base.Matches(targetElement, inputEventArgs)
           && !(Shortcut.BelongsToTerminal(Key, Modifiers) && InTerminal(inputEventArgs.OriginalSource as DependencyObject));

    // From the key's source, not Keyboard.FocusedElement: WebView2 passes the keyboard on to its
    // browser and raises the keys it forwards from itself, so it never holds WPF's focus.
    private static bool InTerminal(DependencyObject? element)
    {
        // Goes to the visual parent first; when there is none (a non-visual element, or a popup's
        // root), the logical parent carries the walk on. It ends at the first TerminalView, or
        // when neither parent exists.
        while (element is not null and not TerminalView)
            element = (element is Visual ? VisualTreeHelper.GetParent(element) : null)
                      ?? LogicalTreeHelper.GetParent(element);
        return element is TerminalView;
    }
}
