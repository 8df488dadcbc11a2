/*
 * Main window view model that connects a ConnectionStore to the connection tree, the properties
 * pane, sessions and the log. It exposes commands for files, the vault, tree editing, tabs and
 * panels, and external tools. The constructor subscribes to store, tree, history and session
 * events, so derived values are raised again whenever their source changes: title, read-only and
 * vault flags, the color and icon menus, and the tab lists. Actions that need secrets go through
 * EnsureVault, which prompts through IDialogs and then reads the vault state. Opening or creating
 * a file first calls ConfirmDiscardUnsaved. A successful switch goes through Opened, which clears
 * the selection and records the path in the recent-file history.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using MRemoteWin.Core;
using MRemoteWin.Logging;
using MRemoteWin.Updates;

namespace MRemoteWin.ViewModels;

public sealed class MainViewModel : ObservableObject
{
    private readonly IDialogs _dialogs;
    private readonly LogStore _log;
    private readonly FileHistory _history;
    /// <summary>
    /// A factory rather than a value, so each CreateSettings call gets fresh options. Without one,
    /// the default uses System language and theme with do-nothing callbacks.
    /// </summary>
    private readonly Func<SettingsOptions> _settings;
    /// <summary>
    /// Null when no checker was supplied; CheckUpdatesCommand is then disabled.
    /// </summary>
    private readonly UpdateChecker? _updates;

    // "properties" or "logs".
    public const string PropertiesPane = "properties";
    public const string LogsPane = "logs";

    /// <summary>
    /// The sidebar starts on the properties pane; the two constants are the values this field
    /// takes.
    /// </summary>
    private string _sidebarPane = PropertiesPane;
    private bool _sidebarAutoHide;

    public MainViewModel(ConnectionStore store, IDialogs dialogs, LogStore? log = null, LogsOptions? logsOptions = null,
                         FileHistory? history = null, Func<SettingsOptions>? settings = null,
                         UpdateChecker? updates = null, string? settingsPath = null)
    {
        _updates = updates;
        _settings = settings ?? (() => new SettingsOptions(LanguageChoice.System, LanguageChoice.System, _ => { },
                                                          ThemeChoice.System, _ => { }, () => { }));
        Store = store;
        _dialogs = dialogs;
        // Missing history and log fall back to instances built with null, so the rest of the class
        // uses _history and _log unconditionally.
        _history = history ?? new FileHistory(null);
        _log = log ?? new LogStore(null);

        Tree = new TreeViewModel(store);
        Properties = new PropertiesViewModel(store);
        // The properties pane is loaded with the whole multi-selection plus the primary item. The
        // color and icon menus are raised again because both are computed from the selected item.
        Tree.SelectionChanged += () =>
        {
            Properties.Load(Tree.SelectedIds, Tree.Selected?.Id);
            OnFolderStyleChanged();
        };
        // Any store change may alter the file name, the read-only state or the vault state, so
        // every property computed from the store is raised again here.
        store.Changed += () =>
        {
            OnFolderStyleChanged();
            OnPropertyChanged(nameof(Title));
            OnPropertyChanged(nameof(FileLabel));
            OnPropertyChanged(nameof(IsReadOnly));
            OnPropertyChanged(nameof(IsVaultLocked));
            OnPropertyChanged(nameof(IsVaultUnlocked));
        };
        // This class only ever sets ShowSaved to true, once on each save.
        store.Saved += () => ShowSaved = true;
        store.InfoRaised += message => _log.Add(LogLevel.Info, LogSource.App, message);
        _history.Changed += () => OnPropertyChanged(nameof(RecentFiles));
        // Errors are logged and also shown in a message box, while info messages from the store
        // are only logged.
        store.ErrorRaised += message =>
        {
            _log.Add(LogLevel.Error, LogSource.App, message);
            _dialogs.ShowMessage(Strings.AppTitle, message);
        };
        store.ConflictRaised += OnConflict;

        OpenFileCommand = new RelayCommand(OpenFile);
        NewFileCommand = new RelayCommand(NewFile);
        SaveCommand = new RelayCommand(Store.SaveNow);
        SaveAsCommand = new RelayCommand(SaveAs);
        ImportFileCommand = new RelayCommand(ImportFile);
        ExportCommand = new RelayCommand(Export);
        // Clear Recent is enabled only while the history holds at least one entry.
        ClearRecentCommand = new RelayCommand(_history.Clear, () => _history.Recent.Count > 0);
        ImportConfConsCommand = new RelayCommand(ImportConfCons);
        ImportPasswordsCommand = new RelayCommand(ImportPasswords);
        ChangeMasterPasswordCommand = new RelayCommand(ChangeMasterPassword);

        // The manager receives the risk confirmation and EnsureVault as callbacks, so any vault or
        // trust prompt it needs uses the same dialogs as the rest of this class.
        Sessions = new SessionManager(store, dialogs.ConfirmRisk, EnsureVault);
        SessionLog.Attach(Sessions, _log);
        QuickConnect = new QuickConnectViewModel(Sessions, settingsPath);
        // LogsOptions.Immediate is used when no logs options are passed.
        Logs = new LogsViewModel(_log, Tree, store, dialogs, logsOptions ?? LogsOptions.Immediate);

        OpenSettingsCommand = new RelayCommand(() => _dialogs.ShowSettings(CreateSettings()));
        // Disabled when no UpdateChecker was supplied. The null-conditional call keeps the action
        // harmless if it still runs.
        CheckUpdatesCommand = new RelayCommand(() => _updates?.CheckNowAsync(), () => _updates is not null);

        // Changes to the session list, the active session or the panel set all rebuild the tab and
        // panel collections through SyncTabs.
        Sessions.Sessions.CollectionChanged += (_, _) => SyncTabs();
        Sessions.ActiveChanged += SyncTabs;
        Sessions.PanelsChanged += SyncTabs;

        NewPanelCommand = new RelayCommand(() => Sessions.NewPanel());
        ClosePanelCommand = new RelayCommand(() =>
        {
            // Closing the active panel goes through ClosePanel, so the confirmation for a panel
            // that still has sessions applies to the shortcut too.
            if (Panels.FirstOrDefault(p => p.IsActive) is { } active) ClosePanel(active);
        }, () => Sessions.ActivePanel is not null);
        // The argument is a step: 1 moves to the next panel, -1 to the previous one.
        NextPanelCommand = new RelayCommand(() => Sessions.SelectNextPanel(1));
        PrevPanelCommand = new RelayCommand(() => Sessions.SelectNextPanel(-1));

        ConnectCommand = new RelayCommand(() => Connect(false));
        ConnectNewTabCommand = new RelayCommand(() => Connect(true));
        CloseTabCommand = new RelayCommand(CloseTab, () => Sessions.Active is not null);
        CloseOtherTabsCommand = new RelayCommand(() =>
        {
            if (Sessions.Active is { } session) Sessions.CloseOthers(session.Id);
        }, () => Sessions.Active is not null);
        ReconnectTabCommand = new RelayCommand(() =>
        {
            if (Sessions.Active is { } session) Sessions.Reconnect(session.Id);
        }, () => Sessions.Active is not null);
        ReconnectAllCommand = new RelayCommand(Sessions.ReconnectAll, () => Sessions.Sessions.Count > 0);
        // Enabled only for an active session that is connected and uses RDP with clipboard
        // redirection on. A null State, Connection or Rdp makes the pattern fail, which disables
        // the command.
        RestartClipboardCommand = new RelayCommand(RestartClipboard, () =>
            Sessions.Active is
            {
                State: { Phase: SessionPhase.Connected },
                Connection: { Proto: ConnectionProtocol.RDP, Rdp: { RedirectClipboard: true } }
            });
        NextTabCommand = new RelayCommand(() => Sessions.SelectNext(1));
        PrevTabCommand = new RelayCommand(() => Sessions.SelectNext(-1));

        NewConnectionCommand = new RelayCommand(NewConnection);
        NewFolderCommand = new RelayCommand(NewFolder);
        // Rename, duplicate, delete and copy all require a selected tree item.
        RenameCommand = new RelayCommand(Rename, HasSelection);
        DuplicateCommand = new RelayCommand(Duplicate, HasSelection);
        DeleteCommand = new RelayCommand(Delete, HasSelection);
        CopyCommand = new RelayCommand(() => Store.Copy(Tree.SelectedIds), HasSelection);
        CopyPasswordCommand = new RelayCommand(CopyPassword, CanCopyPassword);
        PasteCommand = new RelayCommand(Paste, () => Store.CanPaste);
        SortCommand = new RelayCommand(() => Sort(true));
        SortThisFolderCommand = new RelayCommand(() => Sort(false));
        // A null scope means the whole tree; the folder variants below pass the selected id
        // instead.
        ExpandAllCommand = new RelayCommand(() => SetAllExpanded(null, true));
        CollapseAllCommand = new RelayCommand(() => SetAllExpanded(null, false));
        ExpandFolderCommand = new RelayCommand(() => SetAllExpanded(Tree.Selected?.Id, true),
                                               () => Tree.Selected is { IsFolder: true });
        CollapseFolderCommand = new RelayCommand(() => SetAllExpanded(Tree.Selected?.Id, false),
                                                 () => Tree.Selected is { IsFolder: true });
        LockVaultCommand = new RelayCommand(Store.LockVault, () => Store.VaultUnlocked);
        // Unlocking is offered only when a vault exists and is locked. Creating a vault happens
        // through EnsureVault from the actions that need secrets.
        UnlockVaultCommand = new RelayCommand(() => EnsureVault(), () => Store.Vault.Exists && !Store.VaultUnlocked);
        // Undo and Redo return an item id, which AfterHistory reveals in the tree when the item
        // still exists.
        UndoCommand = new RelayCommand(() => AfterHistory(Store.Undo()), () => Store.CanUndo);
        RedoCommand = new RelayCommand(() => AfterHistory(Store.Redo()), () => Store.CanRedo);

        var ctrl = ModifierKeys.Control;
        var ctrlShift = ModifierKeys.Control | ModifierKeys.Shift;
        // Ctrl and Ctrl+Shift share the keys S, N, W and Tab. The Shift variant runs the alternate
        // action, for example Ctrl+S saves and Ctrl+Shift+S saves as.
        Shortcuts =
        [
            new Shortcut(Key.O, ctrl, OpenFileCommand),
            new Shortcut(Key.S, ctrl, SaveCommand),
            new Shortcut(Key.S, ctrlShift, SaveAsCommand),
            new Shortcut(Key.OemComma, ctrl, OpenSettingsCommand),
            new Shortcut(Key.N, ctrl, NewConnectionCommand),
            new Shortcut(Key.N, ctrlShift, NewFolderCommand),
            new Shortcut(Key.W, ctrl, CloseTabCommand),
            new Shortcut(Key.Tab, ctrl, NextTabCommand),
            new Shortcut(Key.Tab, ctrlShift, PrevTabCommand),
            new Shortcut(Key.T, ctrlShift, NewPanelCommand),
            new Shortcut(Key.W, ctrlShift, ClosePanelCommand),
            new Shortcut(Key.PageDown, ctrlShift, NextPanelCommand),
            new Shortcut(Key.PageUp, ctrlShift, PrevPanelCommand),
        ];
    }

    public IReadOnlyList<Shortcut> Shortcuts { get; }

    // Which pane the sidebar shows.
    public string SidebarPane
    {
        get => _sidebarPane;
        set => Set(ref _sidebarPane, value);
    }

    /// <summary>Whether the sidebar auto-hides.</summary>
    public bool SidebarAutoHide
    {
        get => _sidebarAutoHide;
        set => Set(ref _sidebarAutoHide, value);
    }
    public ConnectionStore Store { get; }
    public TreeViewModel Tree { get; }
    public LogsViewModel Logs { get; }
    public PropertiesViewModel Properties { get; }

    /// <summary>
    /// Raised again on every store change, together with FileLabel.
    /// </summary>
    public string Title => $"{FileLabel} — {Strings.AppTitle}";
    /// <summary>
    /// For a read-only file the display name is passed into the ReadOnlySuffix format string;
    /// otherwise the display name is used as is.
    /// </summary>
    public string FileLabel => Store.IsReadOnly ? string.Format(Strings.ReadOnlySuffix, Store.DisplayName) : Store.DisplayName;
    public bool IsReadOnly => Store.IsReadOnly;

    private bool _showSaved;
    public bool ShowSaved { get => _showSaved; set => Set(ref _showSaved, value); }

    /// <summary>
    /// Returns the history's own list; the binding is refreshed on each history Changed event.
    /// </summary>
    public IReadOnlyList<string> RecentFiles => _history.Recent;

    public RelayCommand NewConnectionCommand { get; }
    public RelayCommand NewFolderCommand { get; }
    public RelayCommand RenameCommand { get; }
    public RelayCommand DuplicateCommand { get; }
    public RelayCommand DeleteCommand { get; }

    /// <summary>True when a vault exists but is not unlocked.</summary>
    public bool IsVaultLocked => Store.Vault.Exists && !Store.VaultUnlocked;
    public bool IsVaultUnlocked => Store.VaultUnlocked;
    public RelayCommand LockVaultCommand { get; }
    public RelayCommand UnlockVaultCommand { get; }
    public RelayCommand UndoCommand { get; }
    public RelayCommand RedoCommand { get; }

    /// <summary>
    /// Builds a new settings view model on each call, from the _settings factory and the shared
    /// Logs view model.
    /// </summary>
    public SettingsViewModel CreateSettings() => new(_settings(), Logs);

    /// <summary>
    /// The returned id may be null or may name an item that no longer exists, so it is revealed
    /// only when Store.Item finds it. The properties reload regardless, because the undone edit may
    /// concern whatever is shown.
    /// </summary>
    private void AfterHistory(Guid? id)
    {
        if (id is { } restored && Store.Item(restored) is not null) Tree.Reveal(restored);
        Properties.Load(Tree.SelectedIds, Tree.Selected?.Id);
    }
    public RelayCommand CopyCommand { get; }
    public RelayCommand CopyPasswordCommand { get; }
    public RelayCommand PasteCommand { get; }
    public RelayCommand SortCommand { get; }
    public RelayCommand SortThisFolderCommand { get; }
    public RelayCommand ExpandAllCommand { get; }
    public RelayCommand CollapseAllCommand { get; }
    public RelayCommand ExpandFolderCommand { get; }
    public RelayCommand CollapseFolderCommand { get; }

    private void Paste()
    {
        // The selection id, or null when nothing is selected, is passed as the paste target, and
        // Store.Paste decides where the items land. Only the first pasted item is revealed.
        var pasted = Store.Paste(Tree.Selected?.Id);
        if (pasted.Count > 0) Tree.Reveal(pasted[0]);
    }

    /// <summary>
    /// TargetFolder turns the selection into the folder to sort. With recursive true its subfolders
    /// are sorted as well; with false only that folder is.
    /// </summary>
    private void Sort(bool recursive) => Store.Sort(Store.TargetFolder(Tree.Selected?.Id), recursive);

    private void SetAllExpanded(Guid? scope, bool expanded)
    {
        // The selected item's whole subtree (its sub-subfolders included), or every
        // top-level item and their subfolders when nothing is given.
        var folders = scope is { } id && Store.Item(id) is { } node ? (IEnumerable<ConnectionItem>)[node] : Store.Items;
        // Each root is prepended to its own descendants, so the scope folder itself is included.
        // Non-folders are then dropped. For example, scope folder A holding subfolder B and
        // connection c yields the ids of A and B.
        var ids = folders.SelectMany(r => ConnectionTree.Descendants(r).Prepend(r))
                         .Where(n => n.IsFolder).Select(n => n.Id);
        // All folders change in one bulk call rather than one call per folder.
        Store.SetExpandedMany(ids, expanded);
    }

    private bool HasSelection() => Tree.Selected is not null;

    private bool CanCopyPassword()
    {
        var selection = Tree.Selected;
        if (selection is null) return false;
        // When the vault is unlocked the password can be read, so the command needs a non-empty
        // one. Without any vault the command is disabled.
        return Store.VaultUnlocked
            ? Store.Credentials(selection.Id).Password.Length > 0
            : Store.Vault.Exists; // locked still offers it: a click unlocks, then copies
    }
    /// <summary>
    /// Beeps when the password is empty or the clipboard copy reports failure. This covers the
    /// locked case, where CanCopyPassword allowed the click without knowing the password.
    /// </summary>
    private void CopyPassword()
    {
        var selection = Tree.Selected;
        if (selection is null || !EnsureVault()) return;
        var password = Store.Credentials(selection.Id).Password;
        if (password.Length == 0 || !Platform.SecretClipboard.Copy(password))
            System.Media.SystemSounds.Beep.Play();
    }

    /// <summary>
    /// New connections start as RDP under the default name and are placed relative to the
    /// selection, as Store.Create decides. The new item is then selected.
    /// </summary>
    public void NewConnection()
    {
        var id = Store.Create(new ConnectionItem(Strings.NewConnectionName, ConnectionProtocol.RDP),
                              Tree.Selected?.Id);
        Tree.Select(id);
    }

    public void NewFolder()
    {
        var id = Store.Create(ConnectionItem.Folder(Strings.NewFolderName), Tree.Selected?.Id);
        Tree.Select(id);
    }

    /// <summary>
    /// A cancelled prompt returns null and leaves the name unchanged. After a rename, only the
    /// renamed item is loaded into the properties pane.
    /// </summary>
    public void Rename()
    {
        var selection = Tree.Selected;
        if (selection is null) return;
        var title = _dialogs.AskText(Strings.RenameTitle, Strings.NameLabel, selection.Name);
        if (title is null) return;
        Store.Rename(selection.Id, title);
        Properties.Load(selection.Id);
    }

    public void Duplicate()
    {
        var selection = Tree.Selected;
        if (selection is null) return;
        // The copy is selected only when the store returns an id for it.
        if (Store.Duplicate(selection.Id) is { } id) Tree.Select(id);
    }

    /// <summary>
    /// More than one selected item always asks with the count. A single folder asks with its
    /// connection count. A single connection is deleted without asking.
    /// </summary>
    public void Delete()
    {
        var ids = Tree.SelectedIds;
        if (ids.Count > 1)
        {
            if (!_dialogs.Confirm(Strings.DeleteTitle, string.Format(Strings.DeleteManyMessage, ids.Count), Strings.Delete)) return;
            Store.DeleteMany(ids);
            return;
        }

        var selection = Tree.Selected;
        // The tree entry is looked up in the store before deleting, so a selection whose item is
        // already gone does nothing.
        if (selection is null || Store.Item(selection.Id) is not { } item) return;

        if (item.IsFolder)
        {
            // The count comes from ConnectionTree.AllConnections over the folder and is shown in
            // the confirmation text.
            var count = ConnectionTree.AllConnections([item]).Count;
            var message = string.Format(Strings.DeleteFolderMessage, item.Name, count);
            if (!_dialogs.Confirm(Strings.DeleteTitle, message, Strings.Delete)) return;
        }

        Store.Delete(selection.Id);
    }

    /// <summary>
    /// Drag-and-drop moves go straight to the store, which handles the parent and index.
    /// </summary>
    public void MoveTo(Guid id, Guid? parent, int index) => Store.MoveTo(id, parent, index);

    /// <summary>Drop path for a multi-selection.</summary>
    public void MoveMany(IReadOnlyList<Guid> ids, Guid? parent, int index)
        => Store.MoveMany(ids, parent, index);

    /// <summary>Color swatches for the selected item; empty when nothing is selected. Notifies on
    /// selection change and on any store change.</summary>
    public IReadOnlyList<StyleOption> ColorOptions =>
        Tree.Selected is { } selected ? ItemLook.ColorOptions(Store, selected.Id) : [];

    /// <summary>Menu entries for the selected item: the default first, then each icon group
    /// (heading + items). Notifies on selection change and on any store change.</summary>
    public IReadOnlyList<IconMenuEntry> IconMenu
    {
        get
        {
            if (Tree.Selected is null) return [];
            // The default entry is marked current when the stored item has no icon, or when
            // Store.Item finds no item at all.
            var cleared = Store.Item(Tree.Selected.Id)?.Icon is null;
            List<IconMenuEntry> entries =
            [
                new(Strings.FolderColorDefault, null,
                    ItemLook.DefaultIconCommand(Store, Tree.Selected.Id), cleared)
            ];
            // Each icon group becomes one entry that carries its title and its options.
            entries.AddRange(ItemLook.IconGroups(Store, Tree.Selected.Id).Select(g => new IconMenuEntry(g.Title, g.Options)));
            return entries;
        }
    }

    /// <summary>
    /// ColorOptions and IconMenu are computed getters with no backing field, so they must be raised
    /// by hand whenever the selection or the store changes.
    /// </summary>
    private void OnFolderStyleChanged()
    {
        OnPropertyChanged(nameof(ColorOptions));
        OnPropertyChanged(nameof(IconMenu));
    }

    public RelayCommand OpenFileCommand { get; }
    public RelayCommand NewFileCommand { get; }
    public RelayCommand SaveCommand { get; }
    public RelayCommand SaveAsCommand { get; }
    public RelayCommand ImportFileCommand { get; }
    public RelayCommand ExportCommand { get; }
    public RelayCommand ClearRecentCommand { get; }
    public RelayCommand OpenSettingsCommand { get; }
    public RelayCommand CheckUpdatesCommand { get; }
    public RelayCommand ImportConfConsCommand { get; }
    public RelayCommand ImportPasswordsCommand { get; }
    public RelayCommand ChangeMasterPasswordCommand { get; }

    /// <summary>Called once at startup: when the vault is not unlocked yet, the remembered key is
    /// tried first, otherwise the user is prompted to unlock, or to create a vault when none
    /// exists.</summary>
    public void OpenVaultAtLaunch()
    {
        if (Store.VaultUnlocked) return;
        if (Store.Vault.Exists)
        {
            if (!Store.UnlockWithRememberedKey()) _dialogs.ShowVaultDialog(VaultPromptMode.Unlock);
        }
        else _dialogs.ShowVaultDialog(VaultPromptMode.Create);
        // The password field is refreshed after whichever branch ran, because the vault may have
        // been unlocked or created.
        Properties.RefreshPassword();
    }

    /// <summary>Prompts to create/unlock the master password when the vault is not unlocked.
    /// False if it is still locked afterwards.</summary>
    private bool EnsureVault()
    {
        // The dialog's result is not read. The vault state after the dialog closes decides the
        // return value, and the password field is refreshed on every call.
        if (!Store.VaultUnlocked) _dialogs.ShowVaultDialog(Store.Vault.Exists ? VaultPromptMode.Unlock : VaultPromptMode.Create);
        Properties.RefreshPassword();
        return Store.VaultUnlocked;
    }

    /// <summary>Surfaces the store's last error, if any.</summary>
    public void ReportLaunchError()
    {
        // Errors the store recorded while launching are logged and shown like any other report.
        if (Store.LastError is { } error) Report(LogLevel.Error, Strings.AppTitle, error);
    }

    public void OpenFile()
    {
        // The file is picked before the discard prompt, so cancelling the picker never asks about
        // unsaved changes.
        var path = _dialogs.PickFile(Strings.OpenFileTitle, Strings.OpenFileFilter);
        if (path is null) return;
        if (!ConfirmDiscardUnsaved()) return;
        Opened(Store.Open(path));
    }

    public void OpenRecent(string path)
    {
        // A recent entry whose file is gone is removed from the history and reported, without
        // touching the currently open file.
        if (!File.Exists(path))
        {
            _history.Remove(path);
            _dialogs.ShowMessage(Strings.AppTitle, string.Format(Strings.RecentMissing, path));
            return;
        }
        if (!ConfirmDiscardUnsaved()) return;
        Opened(Store.Open(path));
    }

    public void NewFile()
    {
        // Here the discard prompt comes before the picker, unlike OpenFile.
        if (!ConfirmDiscardUnsaved()) return;
        var path = _dialogs.PickSaveFile(Strings.NewFileTitle, Strings.ConnectionFileFilter, Strings.NewFileSuggestedName);
        if (path is null) return;
        Opened(Store.CreateFile(path));
    }

    public void SaveAs()
    {
        // The suggested name is built from the current display name and file path.
        var path = _dialogs.PickSaveFile(Strings.SaveAsTitle, Strings.ConnectionFileFilter,
                                         ConnectionFileType.SaveAsName(Store.DisplayName, Store.FilePath));
        if (path is null) return;
        // Full paths are compared without regard to case, so "C:\Data\a.xml" matches a current
        // file at "c:\data\A.xml" and takes the branch that keeps the selection.
        if (string.Equals(Path.GetFullPath(path), Store.FilePath, StringComparison.OrdinalIgnoreCase))
        {
            // Saving onto the current file: selection and history stay as they are.
            Store.SaveAs(path);
            return;
        }
        Opened(Store.SaveAs(path));
    }

    /// <summary>
    /// Runs only after a successful open, create or save-as onto a new path. Items of the previous
    /// file no longer apply, so the selection is cleared and the new path is recorded in the
    /// history.
    /// </summary>
    private void Opened(bool succeeded)
    {
        if (!succeeded) return;
        Tree.Select(null);
        _history.Opened(Store.FilePath);
    }

    public void ImportFile()
    {
        var path = _dialogs.PickFile(Strings.ImportFileTitle, Strings.OpenFileFilter);
        if (path is null) return;
        // Selects the imported item when the store returns its id; a null id leaves the selection
        // as it was.
        var id = Store.ImportFile(path);
        if (id is { } imported) Tree.Select(imported);
    }

    public void Export()
    {
        // The suggested name is the selected item's name when that item still exists, else the
        // file's display name. The export scope is the selection id, or null when nothing is
        // selected.
        var suggestedBase = Tree.Selected is { } selected && Store.Item(selected.Id) is { } item
            ? item.Name : Store.DisplayName;
        var path = _dialogs.PickSaveFile(Strings.ExportTitle, Strings.ConnectionFileFilter,
                                         ConnectionFileType.SaveAsName(suggestedBase));
        if (path is null) return;
        Store.Export(Tree.Selected?.Id, path);
    }

    public void ImportConfCons() => RunImport(passwordsOnly: false);

    public void ImportPasswords() => RunImport(passwordsOnly: true);

    // Shared pick / password-retry / outcome-report flow.
    private void RunImport(bool passwordsOnly)
    {
        var title = passwordsOnly ? Strings.ImportPasswordsTitle : Strings.ImportTitle;
        var path = _dialogs.PickFile(title, Strings.ConfConsFilter);
        if (path is null) return;

        // The result is ignored, so the import goes ahead whether or not the vault ends up
        // unlocked.
        EnsureVault();

        var fileName = Path.GetFileName(path);
        string? password = null;
        // The first attempt runs with no password. A missing or wrong password prompts and
        // retries, cancelling the prompt ends the loop, and any other import or crypto error is
        // reported once and ends it too.
        while (true)
        {
            try
            {
                var result = new ConfConsImporter().ImportFile(path, password);
                if (passwordsOnly)
                {
                    // The count returned by RefreshPasswords is the number reported; no tree items
                    // are created in this mode.
                    Report(LogLevel.Info, title, string.Format(Strings.PasswordsImported, Store.RefreshPasswords(result)));
                    break;
                }
                Tree.Select(Store.ImportConfCons(result, fileName));
                var summary = string.Format(Strings.Imported, result.ConnectionCount);
                // The summary is the imported count, a blank line, the skipped heading, then one
                // skipped entry per line.
                if (result.Skipped.Count > 0) summary += "\n\n" + Strings.ImportSkipped + "\n" + string.Join("\n", result.Skipped);
                Report(LogLevel.Info, title, summary);
                break;
            }
            catch (ConfConsImportException ex) when (ex.Kind is ConfConsImportErrorKind.MissingPassword or ConfConsImportErrorKind.WrongPassword)
            {
                // A wrong password passes the exception message into the prompt, while a missing
                // password passes null, so only retries show an error.
                password = _dialogs.AskConfConsPassword(fileName, ex.Kind == ConfConsImportErrorKind.WrongPassword ? ex.Message : null);
                if (password is null) break;
            }
            catch (Exception ex) when (ex is ConfConsImportException or MRNGCryptoException)
            {
                Report(LogLevel.Error, title, ex.Message);
                break;
            }
        }
    }

    /// <summary>
    /// Every report goes to the log first and then to a message box with the given title.
    /// </summary>
    private void Report(LogLevel level, string title, string message)
    {
        _log.Add(level, LogSource.App, message);
        _dialogs.ShowMessage(title, message);
    }

    public void ChangeMasterPassword()
    {
        // The change dialog opens only once the vault is unlocked, so a locked or new vault is
        // handled by EnsureVault first.
        if (EnsureVault()) _dialogs.ShowVaultDialog(VaultPromptMode.Change);
    }

    // Guards against a second conflict dialog while one is open.
    private bool _conflictOpen;

    private void OnConflict()
    {
        // Also returns when the store no longer reports a conflict, for example when it was
        // resolved before this handler ran.
        if (_conflictOpen || !Store.Conflict) return;
        _conflictOpen = true;
        try
        {
            var choice = _dialogs.AskConflict(Store.DisplayName);
            // Any choice other than Reload or Overwrite leaves the conflict unresolved.
            if (choice == ConflictChoice.Reload) Store.ResolveConflictReload();
            else if (choice == ConflictChoice.Overwrite) Store.ResolveConflictOverwrite();
        }
        finally
        {
            // Cleared in finally, so an exception thrown from the dialog cannot block later
            // conflict prompts.
            _conflictOpen = false;
        }
    }

    // --- Sessions / tabs ---

    public SessionManager Sessions { get; }

    // All open tabs (every panel), and the ones shown for the active panel.
    public ObservableCollection<SessionViewModel> AllTabs { get; } = [];
    /// <summary>
    /// Tabs is the subset of AllTabs whose session belongs to the active panel, kept in the same
    /// order.
    /// </summary>
    public ObservableCollection<SessionViewModel> Tabs { get; } = [];
    public ObservableCollection<PanelViewModel> Panels { get; } = [];

    public RelayCommand NewPanelCommand { get; }
    public RelayCommand ClosePanelCommand { get; }
    public RelayCommand NextPanelCommand { get; }
    public RelayCommand PrevPanelCommand { get; }

    public void ActivatePanel(PanelViewModel panel) => Sessions.ActivatePanel(panel.Name);

    public void RenamePanel(PanelViewModel panel)
    {
        if (_dialogs.AskText(Strings.RenamePanelTitle, Strings.PanelNameLabel, panel.Name) is { } name)
            Sessions.RenamePanel(panel.Name, name);
    }

    public void ClosePanel(PanelViewModel panel)
    {
        // Only a panel that still holds sessions asks for confirmation; an empty panel closes at
        // once.
        var open = Sessions.SessionsIn(panel.Name).Count;
        if (open > 0 && !_dialogs.Confirm(
                string.Format(Strings.ClosePanelTitle, panel.Name, open), Strings.ClosePanelMessage,
                Strings.ClosePanel))
            return;
        Sessions.ClosePanel(panel.Name);
    }

    public void MoveTab(Guid sessionId, PanelViewModel target) => Sessions.MoveToPanel(sessionId, target.Name);

    /// <summary>
    /// A null before passes a null id to Reorder, which decides where the tab goes.
    /// </summary>
    public void ReorderTab(Guid sessionId, SessionViewModel? before) => Sessions.Reorder(sessionId, before?.Session.Id);

    /// <summary>
    /// Only Tabs is searched, so this is null whenever the active session is not among the
    /// displayed tabs.
    /// </summary>
    public SessionViewModel? ActiveTab => Tabs.FirstOrDefault(t => t.Session == Sessions.Active);
    public bool HasTabs => Tabs.Count > 0;
    /// <summary>One-off connection entry.</summary>
    public QuickConnectViewModel QuickConnect { get; }

    public RelayCommand ConnectCommand { get; }
    public RelayCommand ConnectNewTabCommand { get; }
    public RelayCommand CloseTabCommand { get; }
    public RelayCommand CloseOtherTabsCommand { get; }
    public RelayCommand ReconnectTabCommand { get; }
    public RelayCommand RestartClipboardCommand { get; }
    public RelayCommand ReconnectAllCommand { get; }
    public RelayCommand NextTabCommand { get; }
    public RelayCommand PrevTabCommand { get; }

    /// <summary>The SSH connection the remote file browser acts on: the selected tree item, else the
    /// active session's connection; null with a message otherwise. Runs the vault gate and the
    /// trust prompt (declining cancels), then returns a private clone.</summary>
    public ConnectionItem? SftpTarget()
    {
        var node = Tree.Selected is { } selection ? Store.Item(selection.Id) : Sessions.Active?.Connection;
        if (node is null || node.IsFolder || node.Proto != ConnectionProtocol.SSH)
        {
            _dialogs.ShowMessage(Strings.SftpTitle, Strings.SftpSelectSsh);
            return null;
        }
        if (!EnsureVault()) return null;
        // The trust prompt appears only for untrusted connections. Accepting records the trust, so
        // later calls skip the prompt.
        if (!Store.Trust.IsTrusted(node))
        {
            if (!_dialogs.ConfirmRisk(node, ConnectionTrust.Risks(node))) return null;
            Store.Trust.Trust(node);
        }
        // A clone is returned, so the browser works on a copy rather than the stored item.
        return node.Clone();
    }

    /// <summary>Runs the vault gate. True once the vault is unlocked.</summary>
    public bool EnsureSftpVault() => EnsureVault();

    /// <summary>The connection the host tools target: the non-folder tree selection else the
    /// active session; null with a message otherwise.</summary>
    public ConnectionItem? TcpTestTarget()
    {
        // Shares the target lookup of ExternalToolTarget and only adds the message when nothing
        // suitable is found.
        var target = ExternalToolTarget();
        if (target is not null) return target;
        _dialogs.ShowMessage(Strings.TcpTestTitle, Strings.TcpTestSelect);
        return null;
    }

    /// <summary>The connection the external-tool / host-tools commands run against: the tree
    /// selection else the active session's connection; null when that is missing or a folder.
    /// Returns a private clone so the launch is isolated from editing.</summary>
    public ConnectionItem? ExternalToolTarget()
    {
        // A stale selection finds no item and gives null. The active session is used only when
        // nothing is selected in the tree.
        var node = Tree.Selected is { } selection ? Store.Item(selection.Id) : Sessions.Active?.Connection;
        return node is null || node.IsFolder ? null : node.Clone();
    }

    /// <summary>Opens the selected connection; <paramref name="newTab"/> asks for a new tab.</summary>
    public void Connect(bool newTab = false)
    {
        var selection = Tree.Selected;
        // Folders and selections whose item is gone are ignored. External-app protocols run a
        // process instead of opening a session.
        if (selection is null || selection.IsFolder || Store.Item(selection.Id) is not { } node) return;
        if (ConnectionProtocols.IsExternalApp(node.Proto)) { RunExternalApp(node); return; }
        Sessions.Open(node, newTab);
    }

    /// <summary>
    /// Created once on first use. Test stores keep approvals in memory, and other stores load and
    /// save them through the trust file at ExternalAppApprovalsPath.
    /// </summary>
    private ExternalAppApprovals ExternalAppApprovals => _externalAppApprovals ??= Store.Paths.IsTestStore
        ? ExternalAppApprovals.InMemory()
        : new ExternalAppApprovals(
            () => TrustFile.Load(Store.Paths.ExternalAppApprovalsPath),
            approved => TrustFile.Save(Store.Paths.ExternalAppApprovalsPath, approved));
    private ExternalAppApprovals? _externalAppApprovals;

    /// <summary>Runs an "External App" connection: prepare the command, ask once per exact
    /// command, then start the process. No session is opened.</summary>
    private void RunExternalApp(ConnectionItem item)
    {
        // External-app messages go to AppLog.Store, tagged with the item's id and name, not to
        // _log.
        void Log(LogLevel level, string message)
            => AppLog.Store.Add(level, LogSource.App, message, item.Id, item.Name);

        void Fail(string message)
        {
            Log(LogLevel.Warning, message);
            _dialogs.ShowMessage(string.Format(Strings.ExtAppFailedTitle, ConnectionTrust.PromptText(item.Name)), message);
        }

        ExternalToolLaunch prepared;
        try
        {
            // The tool library is read again on each run. Only the listed exception types count as
            // a preparation failure; they are logged as a warning and shown, and any other
            // exception propagates.
            var tools = new ExternalToolLibrary(Store.Paths.ExternalToolsPath, Store.Backups).Tools;
            prepared = ExternalApp.Prepare(item, tools, Store.Credentials(item.Id).Username);
        }
        catch (Exception ex) when (ex is FormatException or IOException or UnauthorizedAccessException
                                       or InvalidDataException or KeyNotFoundException
                                       or InvalidOperationException)
        {
            Fail(ex.Message);
            return;
        }

        // Approval is checked against the item and the prepared command, so a changed command asks
        // again. Declining only logs an info entry.
        if (!ExternalAppApprovals.IsApproved(item, prepared))
        {
            if (!_dialogs.Confirm(string.Format(Strings.ExtAppRunTitle, ConnectionTrust.PromptText(item.Name)),
                    string.Format(Strings.ExtAppRunBody, prepared.Preview), Strings.ExtAppRun))
            { Log(LogLevel.Info, Strings.ExtAppNotRun); return; }
            ExternalAppApprovals.Approve(item, prepared);
        }

        // The executable is checked only after approval, so a missing tool is reported even after
        // the user agreed to run it.
        if (!File.Exists(prepared.Executable)) { Fail(Strings.ExternalToolMissing); return; }
        try
        {
            // Disposing the Process object only releases the handle; the started program keeps
            // running.
            using var process = System.Diagnostics.Process.Start(prepared.StartInfo());
            Log(LogLevel.Info, string.Format(Strings.ExtAppStarted, prepared.Preview));
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            Fail(string.Format(Strings.ExternalToolStartFailed, ex.Message));
        }
    }

    public void ActivateTab(SessionViewModel tab) => Sessions.Activate(tab.Session);

    private void RestartClipboard()
    {
        if (Sessions.Active is not { } session) return;
        // The restart is logged under the clipboard source, tagged with the session's connection
        // id and name.
        session.RestartServerClipboard();
        _log.Add(LogLevel.Info, LogSource.Clipboard, Strings.LogClipboardRestarted,
                 session.Connection.Id, session.Connection.Name);
    }

    public void CloseTab() { if (Sessions.Active is { } s) Sessions.Close(s.Id); }
    /// <summary>
    /// Both overloads close by session id; the parameterless one targets the active session and
    /// does nothing when none is active.
    /// </summary>
    public void CloseTab(SessionViewModel tab) => Sessions.Close(tab.Id);

    private void SyncTabs()
    {
        // Existing tab view models are reused by session reference, so NewTab, and its
        // StateChanged subscription, runs only for sessions not yet shown.
        var byId = AllTabs.ToDictionary(t => t.Session);
        Patch(AllTabs, [.. Sessions.Sessions.Select(s => byId.GetValueOrDefault(s) ?? NewTab(s))]);

        var byName = Panels.ToDictionary(p => p.Name);
        // Panels are matched by name in the same way, then each one's session count and active
        // flag are recomputed.
        Patch(Panels, [.. Sessions.Panels.Select(n => byName.GetValueOrDefault(n) ?? new PanelViewModel(n))]);
        foreach (var panel in Panels)
        {
            panel.Count = Sessions.SessionsIn(panel.Name).Count;
            panel.IsActive = panel.Name == Sessions.ActivePanel;
        }

        // Only the active panel's tabs are displayed.
        Patch(Tabs, [.. AllTabs.Where(t => t.Session.Panel == Sessions.ActivePanel)]);
        foreach (var tab in AllTabs) tab.IsActive = tab.Session == Sessions.Active;
        // The tree is told which connections have an open session in any panel, not just the
        // active one.
        Tree.SetOpen(AllTabs.Select(t => t.Session.Connection.Id).ToHashSet());
        OnPropertyChanged(nameof(HasTabs));
        OnPropertyChanged(nameof(ActiveTab));
    }

    // Adjusts target to match wanted's set and order, changing as little as possible.
    private static void Patch<T>(ObservableCollection<T> target, List<T> wanted) where T : class
    {
        // Unwanted items are removed from the end backwards, so the remaining indices stay valid
        // during removal.
        for (var i = target.Count - 1; i >= 0; i--)
            if (!wanted.Contains(target[i])) target.RemoveAt(i);

        // Each position is then fixed by moving an existing item there or inserting a new one. For
        // example, target A,B,C and wanted C,A: B is removed to give A,C; at 0, C is moved from 1
        // to give C,A; at 1, A already matches.
        for (var i = 0; i < wanted.Count; i++)
        {
            if (i < target.Count && ReferenceEquals(target[i], wanted[i])) continue;
            var current = target.IndexOf(wanted[i]);
            if (current >= 0) target.Move(current, i);
            else target.Insert(i, wanted[i]);
        }
    }

    private SessionViewModel NewTab(Session session)
    {
        session.StateChanged += () =>
        {
            // A clean disconnect (user closed the remote window) ends the session; failures stay put.
            if (session.State is { Phase: SessionPhase.Ended, Reason: null })
                Sessions.Close(session.Id);
        };
        // The handler above is attached once per session, at the moment its view model is first
        // created.
        return new SessionViewModel(session);
    }

    // --- Saved-set safety ---

    /// <summary>True when nothing unsaved remains or the user agrees to discard it.</summary>
    public bool ConfirmDiscardUnsaved()
    {
        // Changes waiting on a pending save are written before HasUnsavedChanges is checked. Only
        // changes that remain after the flush trigger the discard prompt.
        Store.FlushPendingSave();
        if (!Store.HasUnsavedChanges) return true;

        return _dialogs.Confirm(
            Strings.DiscardTitle,
            string.Format(Strings.DiscardMessage, Store.DisplayName),
            Strings.Discard);
    }

    /// <summary>
    /// Closing the window uses the same check, so a pending save is flushed on close as well.
    /// </summary>
    public bool CanClose() => ConfirmDiscardUnsaved();
}
