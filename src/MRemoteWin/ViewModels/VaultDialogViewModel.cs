using System.IO;
using MRemoteWin.Core;

namespace MRemoteWin.ViewModels;

/// <summary>Backs the dialog that asks for the master password. One model, three wordings,
/// so the dialogs cannot drift apart.</summary>
public sealed class VaultDialogViewModel : ObservableObject
{
    private readonly ConnectionStore _store;
    private VaultPromptMode _mode;
    private string? _error;
    private bool _corrupt;

    public VaultDialogViewModel(ConnectionStore store, VaultPromptMode mode)
    {
        _store = store;
        _mode = mode;
        // Starts ticked when the store already holds a remembered key.
        Remember = store.HasRememberedKey;
    }

    public VaultPromptMode Mode
    {
        get => _mode;
        private set
        {
            if (!Set(ref _mode, value)) return;
            // Every caption and button depends on the mode, so refresh all of them at once.
            OnPropertyChanged(string.Empty);
        }
    }

    public string Title => _mode switch
    {
        VaultPromptMode.Create => Strings.VaultCreateTitle,
        VaultPromptMode.Unlock => Strings.VaultUnlockTitle,
        _ => Strings.VaultChangeTitle
    };

    public string Message => _mode switch
    {
        VaultPromptMode.Create => Strings.VaultCreateMessage,
        VaultPromptMode.Unlock => Strings.VaultUnlockMessage,
        _ => Strings.VaultChangeMessage
    };

    public string SubmitText => _mode == VaultPromptMode.Unlock ? Strings.VaultOpen : Strings.Save;

    /// <summary>
    /// Create and change, meaning every mode except unlock, ask for the password twice.
    /// </summary>
    public bool NeedsConfirm => _mode != VaultPromptMode.Unlock;

    public bool CanForget => _mode == VaultPromptMode.Unlock;

    public bool Remember { get; set; }

    /// <summary>Only offered for the real store, not for throwaway test stores.</summary>
    public bool CanRemember => !_store.Paths.IsTestStore;

    public string? Error
    {
        get => _error;
        private set => Set(ref _error, value);
    }

    /// <summary>Tries the password. True means the dialog can close.</summary>
    public bool Submit(string password, string confirm)
    {
        // An empty password is refused without setting an error.
        if (password.Length == 0) return false;
        if (NeedsConfirm && password != confirm)
        {
            Error = Strings.VaultMismatch;
            return false;
        }
        try
        {
            switch (_mode)
            {
                case VaultPromptMode.Create: _store.CreateVault(password, Remember); break;
                case VaultPromptMode.Unlock: _store.UnlockVault(password, Remember); break;
                default: _store.ChangeMasterPassword(password, Remember); break;
            }
            Error = null;
            return true;
        }
        catch (PasswordVaultException e) when (e.Error == VaultError.WrongMaterial)
        {
            Error = Strings.VaultWrongPassword;
        }
        catch (PasswordVaultException e) when (e.Error == VaultError.Corrupt)
        {
            // Remembered so that Forget moves the unreadable file aside instead of resetting the
            // vault.
            _corrupt = true;
            Error = Strings.VaultCorrupt;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or PasswordVaultException)
        {
            Error = string.Format(Strings.VaultFailed, e.Message);
        }
        // Every caught failure keeps the dialog open with Error set.
        return false;
    }

    /// <summary>
    /// Gives the vault up to be started over. A readable file that will not open is moved
    /// aside rather than overwritten, so nothing is destroyed without a copy.
    /// </summary>
    public void Forget()
    {
        try
        {
            if (_corrupt) _store.MoveAsideCorruptVault();
            else _store.ResetVault();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Error = string.Format(Strings.VaultFailed, e.Message);
            // On failure the mode and the corrupt flag stay as they were, so Forget can be tried
            // again.
            return;
        }
        _corrupt = false;
        Error = null;
        // Starting over means creating a new vault. The Mode setter refreshes every caption and
        // button at once.
        Mode = VaultPromptMode.Create;
    }
}
