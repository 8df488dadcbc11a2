using System.Collections.Generic;
using MRemoteWin.Core;

namespace MRemoteWin.ViewModels;

/// <summary>The answer to a connection file changed outside the program while it has unsaved edits.</summary>
public enum ConflictChoice { Reload, Overwrite, Later }

/// <summary>
/// The questions, messages, pickers and windows the view models open, so they never
/// touch a window themselves.
/// </summary>
public interface IDialogs
{
    /// <summary>A line of text, starting from <paramref name="initial"/>; null when cancelled.</summary>
    string? AskText(string title, string label, string initial);

    /// <summary>Whether the user chose <paramref name="confirmText"/> over Cancel.</summary>
    bool Confirm(string title, string message, string confirmText);

    /// <summary>
    /// A message with nothing to choose.
    /// </summary>
    void ShowMessage(string title, string message);

    /// <summary>
    /// The settings window for settings.
    /// </summary>
    void ShowSettings(SettingsViewModel settings);

    /// <summary>The update prompt, modal; its answer is left in <see cref="UpdateViewModel.Choice"/>.</summary>
    void ShowUpdate(UpdateViewModel update);

    /// <summary>An existing file to open; null when cancelled.</summary>
    string? PickFile(string title, string filter);

    /// <summary>Where to save, starting from <paramref name="suggestedName"/>; null when cancelled.</summary>
    string? PickSaveFile(string title, string filter, string suggestedName);

    /// <summary>The password of an encrypted mRemoteNG file, showing the last attempt's
    /// <paramref name="error"/>; null when cancelled.</summary>
    string? AskConfConsPassword(string fileName, string? error);

    /// <summary>
    /// What to do when displayName's file changed on disk while there are unsaved edits. Later
    /// leaves the file on disk and the edits in memory unchanged.
    /// </summary>
    ConflictChoice AskConflict(string displayName);

    /// <summary>Creates, unlocks or changes the vault; whether it was done.</summary>
    bool ShowVaultDialog(VaultPromptMode mode);

    /// <summary>Whether to connect despite the connection's risky settings.</summary>
    bool ConfirmRisk(ConnectionItem item, IReadOnlyList<ConnectionRisk> risks);
}
