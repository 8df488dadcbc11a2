using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using MRemoteWin.Core;

namespace MRemoteWin.Views;

/// <summary>
/// The kept copies of the connection file and of the vault: make one now, or put one back after
/// confirming. A restored connection file is opened again; a restored vault is locked, so the
/// next unlock reads it.
/// </summary>
public partial class RecoveryWindow
{
    private readonly ConnectionStore _store;

    public RecoveryWindow(ConnectionStore store)
    {
        _store = store;
        InitializeComponent();
        Refresh();
    }

    /// <summary>
    /// Index 1 is the vault. Any other index, including no selection, means the connection file.
    /// </summary>
    private bool IsVault => Scope.SelectedIndex == 1;

    /// <summary>The file the chosen scope stands for: the open connection file or the vault.</summary>
    private string CurrentPath => IsVault ? _store.Vault.Path : _store.FilePath;

    private void Refresh()
    {
        FilePath.Text = CurrentPath;
        // The list is rebuilt from disk each time, so the selection is lost and Restore is turned
        // off below until a row is picked again.
        var rows = _store.Backups.List(CurrentPath)
            .Select(entry => new Row(entry, entry.Taken.ToString("G", CultureInfo.CurrentCulture)))
            .ToList();
        Entries.ItemsSource = rows;
        Empty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        RestoreButton.IsEnabled = false;
    }

    private void OnScope(object sender, SelectionChangedEventArgs e)
    {
        // Raised while the markup is still being read, before the list exists.
        if (!IsLoaded) return;
        Status.Text = "";
        Refresh();
    }

    private void OnSelection(object sender, SelectionChangedEventArgs e)
        => RestoreButton.IsEnabled = Entries.SelectedItem is Row;

    private void OnCreate(object sender, RoutedEventArgs e)
    {
        // Edits still waiting to be written belong in the copy.
        if (!IsVault) _store.FlushPendingSave();
        try
        {
            // Keep gives null when there is no file at the path to copy.
            Status.Text = _store.Backups.Keep(CurrentPath) is null ? Strings.RecoveryNoFile : Strings.RecoveryCreated;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Status.Text = ex.Message;
        }
        Refresh();
    }

    private void OnRestore(object sender, RoutedEventArgs e)
    {
        if (Entries.SelectedItem is not Row row) return;
        // Read once, so the restore below acts on the same scope the confirmation message
        // described.
        var vault = IsVault;
        var message = vault ? Strings.RecoveryVaultConfirm + "\n\n" + Strings.RecoveryPassword : Strings.RecoveryConfirm;
        var (button, _) = PromptDialog.Show(this, Strings.RecoveryRestore, message,
            [Strings.RecoveryRestore, Strings.Cancel], icon: PromptIcon.Warning);
        // Only the first button restores. Cancel or closing the dialog leaves everything as it
        // was.
        if (button != 0) return;

        try
        {
            if (vault)
            {
                _store.Backups.Restore(row.Entry);
                // An open vault holds the passwords it read; locking makes the next unlock read the restored file.
                if (_store.VaultUnlocked) _store.LockVault();
                Status.Text = Strings.RecoveryDone;
            }
            else
            {
                // Pending edits are written first, so the copy kept of the current file has them.
                _store.FlushPendingSave();
                _store.Backups.Restore(row.Entry);
                // Open reports its own failure through the store's ErrorRaised.
                Status.Text = _store.Open(row.Entry.Original) ? Strings.RecoveryDone : "";
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Status.Text = ex.Message;
        }
        // This runs after a failure too, so the list always shows what is on disk now.
        Refresh();
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();

    /// <summary>One kept copy, as the list shows it: when it was taken.</summary>
    private sealed record Row(BackupEntry Entry, string When);
}
