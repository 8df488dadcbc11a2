/*
 * Implements IDialogs by sending the text, confirm, message, password, conflict and risk prompts
 * through PromptDialog, which returns the index of the clicked button and any entered text. The
 * owner window and the store come from delegates that are called on every use, so each dialog gets
 * the window and store current at that moment. The settings and update windows open modally and
 * attach to the main window only once it has loaded. The two file pickers return null unless the
 * user confirms.
 */
using System.Windows;
using MRemoteWin.Core;
using MRemoteWin.ViewModels;
using MRemoteWin.Views;

namespace MRemoteWin;

/// <summary>
/// The app-side <see cref="IDialogs"/>: callback wiring plus the native pickers, over the
/// immersive <see cref="PromptDialog"/> in place of WPF <c>MessageBox</c>/<c>InputBox</c>.
/// </summary>
internal sealed class Dialogs(Func<Window?> owner, Func<ConnectionStore> store) : IDialogs
{
    /// <summary>
    /// Calls the delegate on every access, so VaultDialog always receives the store current at that
    /// moment.
    /// </summary>
    private ConnectionStore Store => store();

    public string? AskText(string title, string label, string initial)
    {
        var (slot, text) = PromptDialog.Show(owner(), title, label,
            [Strings.Ok, Strings.Cancel], PromptInput.Text, initial);
        // Only slot 0, the Ok button, returns the entered text; any other slot gives null.
        return slot == 0 ? text : null;
    }

    public bool Confirm(string title, string message, string confirmText)
        => PromptDialog.Show(owner(), title, message, [confirmText, Strings.Cancel]).Button == 0;

    public void ShowMessage(string title, string message)
        => PromptDialog.Show(owner(), title, message, [Strings.Ok]);

    // Owned by the main window once it is loaded; before that (the first run) the page
    // centres on the screen.
    public void ShowSettings(SettingsViewModel settings)
    {
        var window = new SettingsWindow { DataContext = settings };
        var main = owner();
        // The owner delegate may return null or a window not yet loaded, and either case falls
        // back to centring on the screen.
        if (main is { IsLoaded: true }) window.Owner = main;
        else window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        window.ShowDialog();
    }

    // Same pattern as Settings.
    public void ShowUpdate(UpdateViewModel update)
    {
        var window = new UpdateWindow(update);
        var main = owner();
        if (main is { IsLoaded: true }) window.Owner = main;
        else window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        window.ShowDialog();
    }

    public string? PickFile(string title, string filter)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Title = title, Filter = filter, CheckFileExists = true };
        // ShowDialog returns a nullable bool, and only true counts, so a false or null result
        // gives null.
        return dialog.ShowDialog(owner()) == true ? dialog.FileName : null;
    }

    public string? PickSaveFile(string title, string filter, string suggestedName)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
            { Title = title, Filter = filter, FileName = suggestedName, OverwritePrompt = true };
        // OverwritePrompt makes the dialog ask before an existing file is chosen as the target.
        return dialog.ShowDialog(owner()) == true ? dialog.FileName : null;
    }

    public string? AskConfConsPassword(string fileName, string? error)
    {
        // A non-null error is shown in the prompt, which lets a caller ask again after a wrong
        // password.
        var (slot, password) = PromptDialog.Show(owner(), Strings.ConfConsPasswordTitle,
            string.Format(Strings.ConfConsPasswordBody, fileName),
            [Strings.Ok, Strings.Cancel], PromptInput.Password, error: error);
        // Returns the password only when Ok is clicked, so null means the user gave up.
        return slot == 0 ? password : null;
    }

    // Reload, keep mine (overwrite), or decide later.
    public ConflictChoice AskConflict(string displayName)
        => PromptDialog.Show(owner(), string.Format(Strings.ConflictTitle, displayName), Strings.ConflictBody,
                [Strings.ConflictReload, Strings.ConflictKeepMine, Strings.Later]).Button switch
        {
            0 => ConflictChoice.Reload,
            1 => ConflictChoice.Overwrite,
            _ => ConflictChoice.Later,
        };

    /// <summary>
    /// Returns whatever VaultDialog.Run reports for the given mode.
    /// </summary>
    public bool ShowVaultDialog(VaultPromptMode mode) => VaultDialog.Run(owner(), Store, mode);

    public bool ConfirmRisk(ConnectionItem item, IReadOnlyList<ConnectionRisk> risks)
    {
        var (title, message) = TrustPromptText.Build(item, risks);
        // Returns true only for the Connect button, and the warning icon marks this prompt apart
        // from the plain confirmations.
        return PromptDialog.Show(owner(), title, message,
            [Strings.Connect, Strings.Cancel], icon: PromptIcon.Warning).Button == 0;
    }
}
