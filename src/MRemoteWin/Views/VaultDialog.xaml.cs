using System.Windows;
using MRemoteWin.Core;
using MRemoteWin.ViewModels;

namespace MRemoteWin.Views;

/// <summary>
/// Asks for the master password to create, unlock or change the vault, over
/// <see cref="VaultDialogViewModel"/>. When unlocking, the vault can be given up and started
/// over (a damaged file is set aside rather than deleted).
/// </summary>
public partial class VaultDialog
{
    private readonly VaultDialogViewModel _vm;

    private VaultDialog(VaultDialogViewModel vm)
    {
        // The DataContext is set before InitializeComponent, so bindings find the view model from
        // the start.
        _vm = vm;
        DataContext = vm;
        InitializeComponent();
        // Focus waits for Loaded because the box cannot take focus before it is in the visual
        // tree.
        Loaded += (_, _) => PasswordInput.Focus();
    }

    /// <summary>Shows the dialog as a card over the owner; true once the vault is open under the password.</summary>
    public static bool Run(Window? owner, ConnectionStore store, VaultPromptMode mode)
        => CardHost.Show(new VaultDialog(new VaultDialogViewModel(store, mode)), owner) == true;

    private void OnSubmit(object sender, RoutedEventArgs e)
    {
        if (_vm.Submit(PasswordInput.Password, ConfirmInput.Password))
        {
            DialogResult = true;
            return;
        }
        // A failed submit leaves the dialog open and selects the typed password so it can be
        // retyped at once.
        PasswordInput.SelectAll();
        PasswordInput.Focus();
    }

    // Forgetting removes every saved password, so it is confirmed first; the dialog then asks for a new one.
    private void OnForget(object sender, RoutedEventArgs e)
    {
        var (button, _) = PromptDialog.Show(this, Strings.VaultForgetTitle, Strings.VaultForgetMessage,
            [Strings.VaultForgetConfirm, Strings.Cancel], icon: PromptIcon.Warning);
        // Only button 0, the confirm button, forgets the vault. Any other answer leaves it as it
        // was.
        if (button != 0) return;
        _vm.Forget();
        PasswordInput.Clear();
        ConfirmInput.Clear();
        PasswordInput.Focus();
    }
}
