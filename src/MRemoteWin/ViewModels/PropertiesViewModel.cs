/*
 * Backs a properties dialog for items in a ConnectionStore. Load picks the mode: a single item is
 * cloned into _copy, and each setter edits that clone and pushes it back to the store at once
 * through Apply, while a selection that resolves to more than one connection fills _bulk, and
 * edits then go through ApplyBulk to every selected id. The store's Reloaded event reruns Load,
 * and its Changed event re-raises password and appearance bindings. SSH profiles live in a
 * separate JSON library that WithSshProfiles reopens for each operation, then re-syncs the list
 * and the selection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media;
using MRemoteWin.Core;
namespace MRemoteWin.ViewModels;
public sealed partial class PropertiesViewModel : ObservableObject {
    /// <summary>
    /// The store holds the real data; everything shown here is read from it or from a clone of one
    /// of its items.
    /// </summary>
    private readonly ConnectionStore _store;
    /// <summary>
    /// Clone of the single item being edited. It is null when nothing is selected, when the id is
    /// unknown, and in bulk mode.
    /// </summary>
    private ConnectionItem? _copy;
    private PropertiesTab _tab;
    /// <summary>
    /// Id of the profile picked in the SSH profile list. WithSshProfiles drops it when the
    /// refreshed list no longer contains it.
    /// </summary>
    private Guid? _selectedSshProfile;
    /// <summary>
    /// Ids of a multi-selection. It is non-empty only in bulk mode, and an empty list means
    /// single-item or nothing mode.
    /// </summary>
    private List<Guid> _bulk = [];
    public IReadOnlyList<SshProfile> SshProfiles { get; private set; } = [];
    public string ProfileName { get; set; } = "";
    public string SshProfileStatus { get; private set; } = "";
    public PropertiesViewModel(ConnectionStore store) {
        _store = store;
        RefreshSshProfiles();
        // A reload replaces store data, so Load runs again with the same selection to re-clone
        // fresh values. In bulk mode no primary is passed.
        store.Reloaded += () => { if (IsBulk) Load(_bulk, null); else Load(_copy?.Id); };
        store.Changed += () => {
            // With no item loaded, none of the per-item bindings is shown, so there is nothing to
            // refresh.
            if (_copy is null) return;
            RefreshPassword();
            // The dialog's ItemsControls cache their item template, so a new
            // theme's BrushKey references are edited into them but never
            // re-realized; refetching the whole list snaps the brushes over.
            foreach (var p in new[] { nameof(ColorOptions), nameof(IconGroups), nameof(IconGlyph), nameof(IconTitle), nameof(IconBrush), nameof(PathText), nameof(ShowInheritUsername), nameof(ShowInheritDomain) })
                OnPropertyChanged(p);
        };
    }
    /// <summary>
    /// Unsupported protocols stay in the list but carry a localized suffix, so an item already
    /// using one still shows its value.
    /// </summary>
    public static IReadOnlyList<Option<ConnectionProtocol>> Protocols { get; } = ConnectionProtocols.All.Select(p => new Option<ConnectionProtocol>(p, ConnectionProtocols.IsSupported(p) ? ConnectionProtocols.Wire(p) : $"{ConnectionProtocols.Wire(p)} ({Strings.Unsupported})")).ToList();
    public static IReadOnlyList<Option<RdpResolution>> Resolutions { get; } = new[] {
        new Option<RdpResolution>(RdpResolution.Fit, Strings.ResolutionFit),
        new Option<RdpResolution>(RdpResolution.Fullscreen, Strings.ResolutionFullscreen),
        new Option<RdpResolution>(RdpResolution.SmartSize, Strings.ResolutionSmartSize),
        new Option<RdpResolution>(RdpResolution.R1024, "1024 × 768"),
        new Option<RdpResolution>(RdpResolution.R1280, "1280 × 1024"),
        new Option<RdpResolution>(RdpResolution.R1920, "1920 × 1080")
    };
    /// <summary>
    /// The collection initializer appends the 8-bit "256 colors" entry after the four formatted bit
    /// depths, so it is the last option.
    /// </summary>
    public static IReadOnlyList<Option<int>> ColorDepths { get; } = new List<Option<int>>(
        new[] { 32, 24, 16, 15 }.Select(bits => new Option<int>(bits, string.Format(Strings.ColorDepthBits, bits))))
    { new Option<int>(8, Strings.Colors256) };
    public static IReadOnlyList<Option<int>> SoundModes { get; } = new[] {
        new Option<int>(0, Strings.SoundHere), new Option<int>(1, Strings.SoundRemote), new Option<int>(2, Strings.SoundOff)
    };
    public static IReadOnlyList<Option<uint>> KeyboardLayoutOptions { get; } =
        KeyboardLayouts.All.Select(k => new Option<uint>(k, KeyboardLayouts.Title(k))).ToList();
    /// <summary>
    /// A null id becomes an empty list, which clears both _bulk and _copy.
    /// </summary>
    public void Load(Guid? id) => Load(id is { } g ? [g] : Array.Empty<Guid>(), id);
    public void Load(IReadOnlyList<Guid> ids, Guid? primary) {
        // Bulk mode starts only when BulkEdit.Connections counts more than one connection among
        // the ids. All ids are kept, not only those connections.
        _bulk = BulkEdit.Connections(_store.Items, ids).Count > 1 ? ids.ToList() : [];
        // In single mode the explicit primary wins, otherwise the first id is used. An empty list
        // yields Guid.Empty, which the next line rejects.
        Guid? target = _bulk.Count > 0 ? null : primary ?? ids.FirstOrDefault();
        // Edits are made on a clone. An id the store does not know leaves _copy null.
        _copy = target is { } id && id != Guid.Empty ? _store.Item(id)?.Clone() : null;
        // An empty property name tells bindings that every property may have changed.
        OnPropertyChanged(string.Empty);
    }
    public PropertiesTab SelectedTab {
        get => _tab;
        // ShownTab is derived from _tab, so it is raised only when Set reports an actual change.
        set { if (Set(ref _tab, value)) OnPropertyChanged(nameof(ShownTab)); }
    }
    /// <summary>The tab whose page is shown. Connection-only tabs show General for a folder.</summary>
    public PropertiesTab ShownTab => IsFolder && _tab is PropertiesTab.Rdp or PropertiesTab.Ssh ? PropertiesTab.General : _tab;
    /// <summary>
    /// Lists the item's ancestors and drops the item itself with SkipLast. For a path Root,
    /// Servers, Web the result is "Root › Servers".
    /// </summary>
    public string PathText => _copy is null ? "" : string.Join(" › ", ConnectionTree.Path(_store.Items, _copy.Id).SkipLast(1).Select(n => n.Name));
    public bool CanEditName => !IsBulk && _copy is not null;
    public bool IsSingle => !IsBulk && _copy is not null;
    public bool IsBulk => _bulk.Count > 0;
    /// <summary>
    /// Counts the connections that resolve from _bulk, which can be fewer than the ids stored in
    /// it.
    /// </summary>
    public string BulkTitle => string.Format(Strings.BulkTitle, BulkEdit.Connections(_store.Items, _bulk).Count);
    /// <summary>
    /// Rebuilt from the store on every read, so bulk getters show the stored values right after
    /// ApplyBulk.
    /// </summary>
    private BulkView View => BulkEdit.View(_store.Items, _bulk);
    /// <summary>
    /// Does nothing outside bulk mode. The store applies the change to every selected id, and then
    /// all bindings refresh, because mixed flags can change.
    /// </summary>
    private void ApplyBulk(BulkChange change, string? password = null) {
        if (!IsBulk) return;
        _store.BulkUpdate(_bulk, change, password);
        OnPropertyChanged(string.Empty);
    }
    /// <summary>
    /// When the values are mixed, Value gives null and the box shows empty text with a hint. Typing
    /// writes the new value to every item.
    /// </summary>
    public string BulkUsername { get => View.Username.Value ?? ""; set => ApplyBulk(new BulkChange(Username: value)); }
    public bool BulkUsernameMixed => IsBulk && View.Username.Mixed;
    public string BulkUsernameHint => BulkUsernameMixed ? Strings.Mixed : "";
    public string BulkDomain { get => View.Domain.Value ?? ""; set => ApplyBulk(new BulkChange(Domain: value)); }
    public bool BulkDomainMixed => IsBulk && View.Domain.Mixed;
    public string BulkDomainHint => BulkDomainMixed ? Strings.Mixed : "";
    /// <summary>
    /// Normalized the same way as the single-item Panel setter.
    /// </summary>
    public string BulkPanel { get => View.Panel.Value ?? ""; set => ApplyBulk(new BulkChange(Panel: PanelName.Normalize(value))); }
    public bool BulkPanelMixed => IsBulk && View.Panel.Mixed;
    public string BulkPanelHint => BulkPanelMixed ? Strings.Mixed : "";
    public string BulkPortText {
        // Shows blank when the ports differ or when not in bulk mode.
        get { var s = View.Port; return !s.Mixed && IsBulk ? s.Value.ToString() : ""; }
        // Text that is not a number from 1 to 65535 is ignored, with no error shown.
        set { if (int.TryParse(value, out var p) && p is > 0 and < 65536) ApplyBulk(new BulkChange(Port: p)); }
    }
    public bool BulkPortMixed => IsBulk && View.Port.Mixed;
    public string BulkPortHint => BulkPortMixed ? Strings.Mixed : "";
    public ConnectionProtocol? BulkProto {
        // Null leaves the dropdown without a selection when the protocols differ. The setter
        // ignores null.
        get => !IsBulk || View.Proto.Mixed ? null : View.Proto.Value;
        set {
            if (value is { } v) {
                ApplyBulk(new BulkChange(Proto: v));
            }
        }
    }
    /// <summary>Sets the whole selection's stored password.</summary>
    public void SetBulkPassword(string password) {
        // Empty input is ignored. A BulkChange with no fields set carries only the password.
        if (password.Length > 0) ApplyBulk(new BulkChange(), password);
    }
    /// <summary>
    /// Always empty, so a stored password is never shown in the box.
    /// </summary>
    public string BulkPassword => "";
    public Guid? ItemId => _copy?.Id;
    public bool HasItem => _copy is not null;
    public bool IsFolder => _copy?.IsFolder ?? false;
    public bool IsConnection => _copy is { IsFolder: false };
    /// <summary>
    /// The null-forgiving access holds because IsConnection already requires a non-null _copy.
    /// </summary>
    public bool IsRdp => IsConnection && _copy!.Proto == ConnectionProtocol.RDP;
    public bool IsSsh => IsConnection && _copy!.Proto == ConnectionProtocol.SSH;
    public bool IsExtApp => IsConnection && _copy!.Proto == ConnectionProtocol.ExtApp;
    public string Header => _copy is null ? "" : IsFolder ? Strings.PropertiesFolder : string.Format(Strings.PropertiesConnection, ConnectionProtocols.Wire(_copy.Proto));
    /// <summary>
    /// Computed fresh on each read. The Changed handler re-raises it so theme brushes are fetched
    /// again.
    /// </summary>
    public IReadOnlyList<StyleOption> ColorOptions => _copy is null ? [] : ItemLook.ColorOptions(_store, _copy.Id);
    public IReadOnlyList<IconGroupView> IconGroups => _copy is null ? [] : ItemLook.IconGroups(_store, _copy.Id).Select(g => new IconGroupView(g.Title, g.Options)).ToList();
    public ICommand? DefaultIconCommand => _copy is null ? null : ItemLook.DefaultIconCommand(_store, _copy.Id);
    // GeneralPage binds these three directly: they must stay on the viewmodel
    // (bind-to-model), or the saved setting doesn't reach the page live.
    private ConnectionItem? Stored => _copy is null ? null : _store.Item(_copy.Id);
    /// <summary>
    /// Reads the stored item rather than the copy. With no custom icon it falls back to the default
    /// glyph for folder or protocol.
    /// </summary>
    public string IconGlyph => Stored is { } i ? i.Icon is { } icon ? ItemLook.Glyph(icon) : TreeNodeViewModel.GlyphFor(i.IsFolder, i.Proto) : "";
    public string IconTitle => Stored?.Icon is { } icon ? ItemLook.Title(icon) : Strings.FolderColorDefault;
    public Brush? IconBrush => Stored?.Color is { } c ? ItemLook.BrushFor(c) : null;
    /// <summary>Applies a change to the copy and saves it to the store.</summary>
    private void Apply(Action<ConnectionItem> change, [System.Runtime.CompilerServices.CallerMemberName] string? name = null) {
        // Does nothing when no single item is loaded, so single-item setters are inert in bulk
        // mode.
        if (_copy is null) return;
        change(_copy);
        _store.UpdateProperties(_copy, true);
        OnPropertyChanged(name);
    }
    /// <summary>
    /// Whitespace-only names are rejected, and other names are stored trimmed.
    /// </summary>
    public string Name { get => _copy?.Name ?? ""; set { if (value.Trim().Length > 0) Apply(i => i.Name = value.Trim()); } }
    public string Description { get => _copy?.DescriptionText ?? ""; set => Apply(i => i.DescriptionText = value); }
    public ConnectionProtocol Proto {
        get => _copy?.Proto ?? ConnectionProtocol.RDP;
        set {
            Apply(i => {
                // The port follows the protocol only while it still equals the old protocol's
                // default. A custom port such as 2222 is kept.
                if (i.Port == ConnectionProtocols.DefaultPort(i.Proto)) i.Port = ConnectionProtocols.DefaultPort(value);
                i.Proto = value;
                // Leaving the ExtApp protocol clears the tool name so it does not linger on the
                // item.
                if (value != ConnectionProtocol.ExtApp) i.ExtApp = null;
            });
            // Apply raised only Proto, so every property that depends on the protocol is raised
            // here.
            OnPropertyChanged(nameof(IsExtApp));
            OnPropertyChanged(nameof(ExtApp));
            OnPropertyChanged(nameof(ExtAppOptions));
            OnPropertyChanged(nameof(PortText));
            OnPropertyChanged(nameof(IsRdp));
            OnPropertyChanged(nameof(IsSsh));
            OnPropertyChanged(nameof(Header));
        }
    }
    public string Host { get => _copy?.Host ?? ""; set => Apply(i => i.Host = value.Trim()); }
    /// <summary>
    /// Editable only for ExtApp items. A blank or whitespace name is stored as null.
    /// </summary>
    public string ExtApp { get => _copy?.ExtApp ?? ""; set { if (IsExtApp) Apply(i => i.ExtApp = value.Trim() is { Length: > 0 } a ? a : null); } }
    /// <summary>Names for the ExtApp dropdown, read from the tool library on demand.</summary>
    public IReadOnlyList<string> ExtAppOptions {
        get {
            try {
                // The tool library is re-read on every get. Listed read and parse errors return an
                // empty list instead of escaping into the binding.
                return new ExternalToolLibrary(_store.Paths.ExternalToolsPath).Tools.Select(t => t.Name).ToArray();
            } catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or FormatException or System.IO.InvalidDataException or KeyNotFoundException or InvalidOperationException) {
                return [];
            }
        }
    }
    /// <summary>
    /// Folders have no panel, so the setter works only for connections.
    /// </summary>
    public string Panel { get => _copy?.Panel ?? ""; set { if (IsConnection) Apply(i => i.Panel = PanelName.Normalize(value)); } }
    /// <summary>
    /// Same 1–65535 rule as BulkPortText. Invalid text leaves the port unchanged.
    /// </summary>
    public string PortText { get => _copy?.Port.ToString() ?? ""; set { if (int.TryParse(value, out var p) && p is > 0 and < 65536) Apply(i => i.Port = p); } }
    /// <summary>
    /// ShowInheritUsername depends on whether the username is empty, so it is raised after each
    /// edit.
    /// </summary>
    public string Username { get => _copy?.Username ?? ""; set { Apply(i => i.Username = value); OnPropertyChanged(nameof(ShowInheritUsername)); } }
    public string Domain { get => _copy?.Domain ?? ""; set { Apply(i => i.Domain = value); OnPropertyChanged(nameof(ShowInheritDomain)); } }
    public bool InheritUsername { get => _copy?.InheritUsername ?? false; set { Apply(i => i.InheritUsername = value); OnPropertyChanged(nameof(ShowInheritUsername)); } }
    public bool InheritDomain { get => _copy?.InheritDomain ?? false; set { Apply(i => i.InheritDomain = value); OnPropertyChanged(nameof(ShowInheritDomain)); } }
    // Inherit checkboxes only appear for values that actually hang off a parent: removing one would be a
    // no-op, so showing it then would just add noise.
    private bool CanInherit => _copy is not null && ConnectionTree.Path(_store.Items, _copy.Id).Count > 1;
    /// <summary>
    /// Shown when the item is already inheriting or its own value is empty. For example, username
    /// "admin" with no inheritance hides the box.
    /// </summary>
    public bool ShowInheritUsername => CanInherit && (InheritUsername || Username.Length == 0);
    public bool ShowInheritDomain => CanInherit && (InheritDomain || Domain.Length == 0);
    /// <summary>
    /// CanCopyPassword is false when the vault is locked, when the password is inherited, or when
    /// none is stored.
    /// </summary>
    public bool ShowInheritPassword => CanInherit && (InheritPassword || !CanCopyPassword);
    /// <summary>
    /// CanEditPassword and the hint depend on this flag, so all password bindings refresh.
    /// </summary>
    public bool InheritPassword { get => _copy?.InheritPassword ?? false; set { Apply(i => i.InheritPassword = value); RefreshPassword(); } }
    public RdpResolution Resolution { get => _copy?.Rdp.Resolution ?? RdpResolution.Fit; set => Apply(i => i.Rdp.Resolution = value); }
    public int ColorDepth { get => _copy?.Rdp.ColorDepth ?? 32; set => Apply(i => i.Rdp.ColorDepth = value); }
    public uint KeyboardLayout { get => _copy?.Rdp.KeyboardLayout ?? KeyboardLayouts.Default; set => Apply(i=>i.Rdp.KeyboardLayout=value); }
    public bool RedirectClipboard { get => _copy?.Rdp.RedirectClipboard ?? false; set => Apply(i => i.Rdp.RedirectClipboard = value); }
    /// <summary>0 = play here, 1 = play on remote computer, 2 = off.</summary>
    public int SoundMode { get => _copy is null || _copy.Rdp.RedirectSound ? 0 : _copy.Rdp.SoundAtRemote ? 1 : 2; set => Apply(i => { i.Rdp.RedirectSound = value == 0; i.Rdp.SoundAtRemote = value == 1; }); }
    public bool RedirectDrives { get => _copy?.Rdp.RedirectDrives ?? false; set => Apply(i => i.Rdp.RedirectDrives = value); }
    public bool ConnectToConsole { get => _copy?.Rdp.ConnectToConsole ?? false; set => Apply(i => i.Rdp.ConnectToConsole = value); }
    public bool HighDpi { get => _copy?.Rdp.HighDpi ?? false; set => Apply(i => i.Rdp.HighDpi = value); }
    public bool IgnoreCertificate { get => _copy?.Rdp.IgnoreCertificate ?? false; set => Apply(i => i.Rdp.IgnoreCertificate = value); }
    public string GatewayHost { get => _copy?.Rdp.GatewayHost ?? ""; set => Apply(i=>i.Rdp.GatewayHost=value.Trim()); }
    public bool RedirectPrinters { get => _copy?.Rdp.RedirectPrinters ?? false; set => Apply(i=>i.Rdp.RedirectPrinters=value); }
    public bool RedirectSmartCards { get => _copy?.Rdp.RedirectSmartCards ?? false; set => Apply(i=>i.Rdp.RedirectSmartCards=value); }
    public bool DisplayWallpaper { get => _copy?.Rdp.DisplayWallpaper ?? false; set => Apply(i=>i.Rdp.DisplayWallpaper=value); }
    public bool DisplayThemes { get => _copy?.Rdp.DisplayThemes ?? false; set => Apply(i=>i.Rdp.DisplayThemes=value); }
    public bool FontSmoothing { get => _copy?.Rdp.FontSmoothing ?? false; set => Apply(i=>i.Rdp.FontSmoothing=value); }
    public bool DesktopComposition { get => _copy?.Rdp.DesktopComposition ?? false; set => Apply(i=>i.Rdp.DesktopComposition=value); }
    public bool CacheBitmaps { get => _copy?.Rdp.CacheBitmaps ?? false; set => Apply(i => i.Rdp.CacheBitmaps = value); }
    public bool Nla { get => _copy?.Rdp.Nla ?? false; set => Apply(i => i.Rdp.Nla = value); }
    public string LoadBalanceInfo { get => _copy?.Rdp.LoadBalanceInfo ?? ""; set => Apply(i => i.Rdp.LoadBalanceInfo = value.Trim()); }
    /// <summary>
    /// A blank box means 0. Otherwise 0 to 10080 minutes (one week) is accepted, and any other text
    /// is ignored.
    /// </summary>
    public string IdleText { get => _copy?.Rdp.IdleMinutes.ToString() ?? ""; set { if (value.Trim().Length == 0) { Apply(i => i.Rdp.IdleMinutes = 0); return; } if (int.TryParse(value, out var m) && m is >= 0 and <= 10080) Apply(i => i.Rdp.IdleMinutes = m); } }
    // --- SSH ---
    public string ExtraArguments { get => _copy?.Ssh.ExtraArguments ?? ""; set => Apply(i => i.Ssh.ExtraArguments = value); }
    /// <summary>
    /// The validation message depends on this field, so it is raised again.
    /// </summary>
    public string IdentityFile { get => _copy?.Ssh.IdentityFile ?? ""; set { Apply(i => i.Ssh.IdentityFile = value); OnPropertyChanged(nameof(SshValidationError)); } }
    public bool UseAgent { get => _copy?.Ssh.UseAgent ?? true; set => Apply(i => i.Ssh.UseAgent = value); }
    public bool IdentitiesOnly { get => _copy?.Ssh.IdentitiesOnly ?? false; set => Apply(i => i.Ssh.IdentitiesOnly = value); }
    public string JumpHost { get => _copy?.Ssh.JumpHost ?? ""; set { Apply(i => i.Ssh.JumpHost = value.Trim()); OnPropertyChanged(nameof(SshValidationError)); } }
    public string JumpUser { get => _copy?.Ssh.JumpUser ?? ""; set { Apply(i => i.Ssh.JumpUser = value.Trim()); OnPropertyChanged(nameof(SshValidationError)); } }
    /// <summary>
    /// Shows "22" when nothing is loaded.
    /// </summary>
    public string JumpPortText { get => _copy?.Ssh.JumpPort.ToString() ?? "22"; set { if (int.TryParse(value, out var p) && p is > 0 and < 65536) Apply(i => i.Ssh.JumpPort = p); } }
    /// <summary>
    /// SshOptions returns null when valid, which is shown as empty text.
    /// </summary>
    public string SshValidationError => _copy is null ? "" : SshOptions.ValidationError(_copy.Ssh) ?? "";
    /// <summary>
    /// Picking a profile overwrites ProfileName with that profile's name, or clears it when the id
    /// is not in the list.
    /// </summary>
    public Guid? SelectedSshProfile { get => _selectedSshProfile; set { _selectedSshProfile = value; ProfileName = SshProfiles.FirstOrDefault(p => p.Id == value)?.Name ?? ""; OnPropertyChanged(nameof(SelectedSshProfile)); OnPropertyChanged(nameof(HasSshProfile)); OnPropertyChanged(nameof(ProfileName)); } }
    public bool HasSshProfile => SelectedSshProfile is not null;
    /// <summary>
    /// Opens the profile file fresh, runs the action, then reloads the list. Listed I/O and format
    /// errors put their message in SshProfileStatus and leave the list as it was. The status is
    /// raised either way.
    /// </summary>
    private void WithSshProfiles(Action<SshProfileLibrary> action) {
        try {
            var library = new SshProfileLibrary(Path.Combine(_store.Paths.DataDirectory, "ssh-profiles.json"), _store.Backups);
            action(library);
            // Read after the action, because a save may just have set a new selected id.
            var selected = _selectedSshProfile;
            var name = ProfileName;
            SshProfiles = library.Profiles;
            OnPropertyChanged(nameof(SshProfiles));
            // Writes the field directly rather than through the setter, so a name the user typed
            // is not overwritten. A vanished id clears the selection.
            _selectedSshProfile = SshProfiles.Any(p => p.Id == selected) ? selected : null;
            ProfileName = name;
            OnPropertyChanged(nameof(SelectedSshProfile));
            OnPropertyChanged(nameof(HasSshProfile));
            OnPropertyChanged(nameof(ProfileName));
        } catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or FormatException or System.IO.InvalidDataException or ArgumentException or InvalidOperationException or KeyNotFoundException) {
            SshProfileStatus = ex.Message;
        }
        OnPropertyChanged(nameof(SshProfileStatus));
    }
    /// <summary>
    /// Clears the status first; a failure while loading replaces it with the error message.
    /// </summary>
    public void RefreshSshProfiles() => WithSshProfiles(_ => SshProfileStatus = "");
    public void SaveSshProfile(bool replace = false) => WithSshProfiles(library => {
        // Replacing needs a selected profile. An early return still refreshes the list.
        if (_copy is null || (replace && SelectedSshProfile is null)) return;
        // Replace passes the selected id to overwrite it, and null creates a new profile. The
        // returned id becomes the selection.
        var id = library.Save(ProfileName, _copy.Ssh, replace ? SelectedSshProfile : null);
        _selectedSshProfile = id; SshProfileStatus = Strings.SshProfileSaved;
    });
    public void ApplySshProfile() => WithSshProfiles(library => {
        if (_copy is not { } item || SelectedSshProfile is not { } id) return;
        // The selection vanished from the file since the last refresh. The thrown IOException is
        // caught by WithSshProfiles and shown as status.
        var profile = library.Profiles.FirstOrDefault(p => p.Id == id) ?? throw new System.IO.IOException(Strings.SshProfilesChanged);
        // "with { }" copies the record, so the item does not share a settings instance with the
        // library.
        item.Ssh = profile.Settings with { }; _store.UpdateProperties(item, false);
        OnPropertyChanged(string.Empty);
        SshProfileStatus = Strings.SshProfileApplied;
    });
    public void DeleteSshProfile() => WithSshProfiles(library => {
        // Clearing through the setter also empties ProfileName.
        if (SelectedSshProfile is not { } id) return;
        library.Delete(id); SelectedSshProfile = null; SshProfileStatus = Strings.SshProfileDeleted;
    });
    public bool CanEditPassword => _copy is not null && _store.VaultUnlocked && !_copy.InheritPassword;
    /// <summary>
    /// CanEditPassword is checked first, so _copy is non-null for the lookup.
    /// </summary>
    public bool CanCopyPassword => CanEditPassword && _store.HasPassword(_copy!.Id);
    /// <summary>The plaintext to copy, or null when there isn't one to copy.</summary>
    public string? StoredPassword() => CanCopyPassword ? _store.Password(_copy!.Id) : null;
    /// <summary>
    /// Checked in order: nothing loaded, vault locked, inherited, stored, none.
    /// </summary>
    public string PasswordHint => _copy is null ? "" : !_store.VaultUnlocked ? Strings.PasswordVaultLocked
        : _copy.InheritPassword ? Strings.PasswordInherited : _store.HasPassword(_copy.Id) ? Strings.PasswordStored : Strings.PasswordNone;
    /// <summary>
    /// Empty input is ignored, and so is a password the item may not edit.
    /// </summary>
    public void SetPassword(string password) { if (_copy is null || password.Length == 0 || !CanEditPassword) return; _store.SetPassword(password, _copy.Id); RefreshPassword(); }
    /// <summary>
    /// Only checks that a password exists. Passing null to the store removes it.
    /// </summary>
    public void ClearPassword() { if (_copy is null || !_store.HasPassword(_copy.Id)) return; _store.SetPassword(null, _copy.Id); RefreshPassword(); }
    /// <summary>
    /// Raises every binding that depends on the vault or password state. The store's Changed
    /// handler calls it too.
    /// </summary>
    public void RefreshPassword() {
        OnPropertyChanged(nameof(CanEditPassword));
        OnPropertyChanged(nameof(CanCopyPassword));
        OnPropertyChanged(nameof(ShowInheritPassword));
        OnPropertyChanged(nameof(PasswordHint));
    }
}
