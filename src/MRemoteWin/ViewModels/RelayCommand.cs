using System;
using System.Windows.Input;

namespace MRemoteWin.ViewModels;

/// <summary>A command whose action the view model owns.</summary>
public sealed class RelayCommand : ICommand
{
    /// <summary>
    /// Neither delegate is checked for null here; with no _canExecute the command is always
    /// enabled.
    /// </summary>
    private readonly Action _execute;
    private readonly Func<bool> _canExecute;

    /// <summary>A command with its action and, optionally, when it is enabled.</summary>
    public RelayCommand(Action execute, Func<bool> canExecute = null)
    {
        _execute = execute; _canExecute = canExecute;
    }

    /// <summary>When the command is enabled - always, unless one was given.</summary>
    public bool CanExecute(object parameter) => _canExecute?.Invoke() ?? true;

    /// <summary>Whatever can change it, so a button disables itself when the command stops applying.</summary>
    public event EventHandler CanExecuteChanged
    {
        // WPF raises RequerySuggested on input and focus changes, so buttons re-ask CanExecute
        // without this command raising anything itself.
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    /// <summary>Runs the command.</summary>
    public void Execute(object parameter) => _execute();
}
