using System.Windows.Input;

namespace MRemoteWin.ViewModels;

public sealed record Shortcut(Key Key, ModifierKeys Modifiers, ICommand Command)
{
    // Ctrl plus a letter is left to the terminal.
    public static bool BelongsToTerminal(Key key, ModifierKeys modifiers) =>
        modifiers == ModifierKeys.Control && key >= Key.A && key <= Key.Z;
}
