using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using MRemoteWin.Core;
using MRemoteWin.Platform;
using MRemoteWin.ViewModels;
using MRemoteWin.Views;

namespace MRemoteWin;

public partial class MainWindow : Wpf.Ui.Controls.FluentWindow
{
    private readonly MainViewModel _vm;
    private DiagnosticsWindow? _diagnostics;
    private RecoveryWindow? _recovery;
    /// <summary>
    /// One pane per tab, keyed by tab id; OnTabsChanged keeps it in step with AllTabs.
    /// </summary>
    private readonly Dictionary<Guid, SessionHost> _hosts = new();
    /// <summary>
    /// True only when the latest key down was a first press of Alt. Any other key down clears it.
    /// </summary>
    private bool _altAlone;
    /// <summary>
    /// The sidebar width to come back to while the column is collapsed or the sidebar sits in the
    /// drawer.
    /// </summary>
    private GridLength _treeWidth = new(300);
    private bool _startAutoHide;
    private ConnectionsDrawer? _drawer;
    /// <summary>
    /// Assigned in SetUpDrawer, which the constructor calls before anything reads it.
    /// </summary>
    private AutoHidePolicy _policy = null!;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private System.Windows.Threading.DispatcherTimer? _drawerTick;
    /// <summary>
    /// Side panel menus seen opening. Closed ones are pruned in DrawerHeld.
    /// </summary>
    private readonly HashSet<ContextMenu> _panelMenus = [];

    /// <summary>
    /// A modal dialog disables its owner window, which DrawerHeld checks through this call.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool IsWindowEnabled(nint hwnd);

    public MainWindow()
    {
        InitializeComponent();
        var paths = App.Paths;
        // A test store keeps vault keys and trust in memory, so nothing reaches DPAPI or the trust
        // file.
        IVaultKeyStore keys = paths.IsTestStore
            ? new MemoryVaultKeyStore()
            : new Platform.DpapiVaultKeyStore(paths.VaultKeyPath);
        var trust = paths.IsTestStore
            ? ConnectionTrust.InMemory()
            : new ConnectionTrust(() => TrustFile.Load(paths.TrustPath),
                approved => TrustFile.Save(paths.TrustPath, approved));
        var store = new ConnectionStore(paths, keys, trust,
            // The file watchers fire on the thread pool; hop back to the UI thread before
            // touching any WPF-bound state, and let self-writes settle first.
            action => Dispatcher.BeginInvoke(action), true, 500);
        var history = new FileHistory(paths.IsTestStore ? null : paths.SettingsPath);
        history.Launch(store, App.StartupFile);
        var logs = new LogsOptions(
            // Give the file log a moment to catch up before the logs tab reads it.
            run => Dispatcher.BeginInvoke(async () => { await Task.Delay(250); run(); }),
            Logging.AppLog.LevelFilter, Logging.AppLog.Verbose,
            Logging.AppLog.SetLevelFilter, Logging.AppLog.SetVerbose,
            Logging.AppLog.ExportInfo);
        // Both lambdas read late: _vm is not assigned until further down.
        var dialogs = new Dialogs(() => this, () => _vm.Store);
        var updateEndpoint = Environment.GetEnvironmentVariable("MRM_UPDATE_URL");
        var feed = Updates.VelopackFeed.Create(Updates.UpdatePolicy.Source(updateEndpoint));
        var updates = new Updates.UpdateChecker(feed, dialogs,
            Updates.UpdatePolicy.ShouldCheck(feed.IsInstalled, paths.IsTestStore, updateEndpoint),
            paths.SettingsPath, Logging.AppLog.Store, () => Dispatcher.BeginInvoke(Close));
        _vm = new MainViewModel(store, dialogs, Logging.AppLog.Store, logs, history,
            // Read each time the dialog opens, so a toggle flipped from the title bar agrees.
            () => SettingsOptions(), updates,
            paths.IsTestStore ? null : paths.SettingsPath);
        DataContext = _vm;
        SidePanel.DataContext = _vm;
        // These bindings are copied into the drawer when it is created, so every shortcut must be
        // added before that point.
        foreach (var shortcut in _vm.Shortcuts)
            InputBindings.Add(new KeyBinding(shortcut.Command,
                new Terminal.AppKeyGesture(shortcut.Key, shortcut.Modifiers)));
        InputBindings.Add(new KeyBinding(new RelayCommand(SidePanel.FocusSearch),
            new Terminal.AppKeyGesture(Key.F, ModifierKeys.Control)));
        InputBindings.Add(new KeyBinding(new RelayCommand(ToggleConnections),
            new Terminal.AppKeyGesture(Key.B, ModifierKeys.Control)));
        TitleRow.ToggleConnectionsRequested += ToggleConnections;
        TitleRow.TogglePinRequested += () => SetAutoHide(!_vm.SidebarAutoHide);
        SidePanel.TogglePinRequested += () => SetAutoHide(!_vm.SidebarAutoHide);
        // Must come before Loaded and any SetAutoHide call, both of which use _policy.
        SetUpDrawer();
        TitleRow.ExitRequested += Close;
        TitleRow.DiagnosticsRequested += ShowDiagnostics;
        TitleRow.SftpRequested += () =>
        {
            if (_vm.SftpTarget() is { } target)
                new SftpWindow(_vm.Store, target, _vm.EnsureSftpVault) { Owner = this }.Show();
        };
        TitleRow.RecoveryRequested += ShowRecovery;
        TitleRow.TcpTestRequested += () =>
        {
            if (_vm.TcpTestTarget() is { } target)
                new TcpTestWindow(target) { Owner = this }.Show();
        };
        TitleRow.ExternalToolsRequested += () => new ExternalToolsWindow(_vm.Store, _vm.ExternalToolTarget()) { Owner = this }.Show();
        PreviewKeyUp += OnAltReleased;
        HookTabs();
        // Runs before the window is shown, so the size and startup location it sets take effect.
        RestorePlacement();
        Loaded += (_, _) =>
        {
            _vm.ReportLaunchError();
            OpenVault();
            updates.CheckAtLaunchAsync();
            // Auto-hide is applied only after load, once the window the drawer is owned by exists
            // on screen.
            if (!_startAutoHide) return;
            SetAutoHide(true);
            // With no tabs open, the drawer starts open.
            if (!_vm.HasTabs) _policy.Toggle(_clock.Elapsed);
        };
    }

    /// <summary>Only one recovery window is open at a time; asking again brings it forward.</summary>
    private void ShowRecovery()
    {
        if (_recovery is { } open)
        {
            open.Activate();
            return;
        }
        var recovery = new RecoveryWindow(_vm.Store) { Owner = this };
        _recovery = recovery;
        // Clearing the field on close lets the next request build a new window.
        recovery.Closed += (_, _) => _recovery = null;
        recovery.Show();
    }

    private void ShowDiagnostics()
    {
        if (_diagnostics is { } open)
        {
            open.Activate();
            return;
        }
        var diagnostics = new DiagnosticsWindow { Owner = this };
        _diagnostics = diagnostics;
        diagnostics.Closed += (_, _) => _diagnostics = null;
        diagnostics.Show();
    }

    /// <summary>The settings dialog reads this each time it opens, so the choices it shows
    /// agree with what was last saved.</summary>
    private SettingsOptions SettingsOptions() => new(
        AppSettings.Load(App.Paths.SettingsPath).Language, Localization.AtLaunch,
        language =>
        {
            // Re-read so other settings saved in the meantime are kept.
            var current = AppSettings.Load(App.Paths.SettingsPath);
            (current with { Language = language }).Save(App.Paths.SettingsPath);
        },
        Theme.Choice, Theme.Set, RestartForLanguage,
        Localization.WindowsUi, AppSettings.Load(App.Paths.SettingsPath).StretchedScaling, DpiMode.StretchedAtLaunch,
        stretched =>
        {
            var current = AppSettings.Load(App.Paths.SettingsPath);
            (current with { StretchedScaling = stretched }).Save(App.Paths.SettingsPath);
        });

    /// <summary>Switching language relaunches the app: the settings dialogs are closed first,
    /// then this window closes on the next dispatcher turn with a relaunch requested.</summary>
    private void RestartForLanguage()
    {
        foreach (var window in OwnedWindows.OfType<Views.SettingsWindow>().ToList()) window.Close();
        Dispatcher.BeginInvoke(() =>
        {
            Localization.RelaunchOnExit = true;
            // If the close was cancelled the window is still up, and no relaunch is wanted.
            Close();
            if (IsVisible) Localization.RelaunchOnExit = false;
        });
    }

    private void OnActivated(object? sender, EventArgs e) =>
        _vm.Store.CheckForExternalChange();

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // A refused close leaves everything in place: nothing is saved or disposed.
        if (!_vm.CanClose())
        {
            e.Cancel = true;
            return;
        }
        SavePlacement();
        // Sessions are disposed before the store they were opened from.
        foreach (var host in _hosts.Values) host.Dispose();
        _hosts.Clear();
        _vm.Store.Dispose();
    }

    private void OnExit(object sender, RoutedEventArgs e) => Close();

    private void OpenVault() =>
        _vm.OpenVaultAtLaunch();

    /// <summary>
    /// Keep one pane per open tab. Panes stay in the tree and only their visibility flips, so
    /// every renderer survives a tab switch instead of reattaching and replaying its buffer.
    /// </summary>
    private void HookTabs()
    {
        _vm.AllTabs.CollectionChanged += OnTabsChanged;
        _vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MainViewModel.ActiveTab)) ShowActiveTab();
        };
    }

    private void OnTabsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Panes of tabs that are gone leave the tree and are disposed before new panes are added.
        foreach (var id in _hosts.Keys.Where(id => _vm.AllTabs.All(t => t.Id != id)).ToList())
        {
            SessionPanes.Children.Remove(_hosts[id]);
            _hosts[id].Dispose();
            _hosts.Remove(id);
        }
        foreach (var tab in _vm.AllTabs.Where(t => !_hosts.ContainsKey(t.Id)))
        {
            var host = new SessionHost(tab,
                () => _vm.Sessions.Reconnect(tab.Id),
                () => _vm.CloseTab(tab),
                () => ShowLogs(tab.Session.Connection.Id))
            { Visibility = Visibility.Collapsed };
            _hosts[tab.Id] = host;
            SessionPanes.Children.Add(host);
        }
        ShowActiveTab();
    }

    private void ShowActiveTab()
    {
        var active = _vm.ActiveTab?.Id;
        foreach (var (id, host) in _hosts)
            host.Visibility = id == active ? Visibility.Visible : Visibility.Collapsed;
        if (active is { } activeId)
        {
            // The pane was just exposed; give it keys as soon as it is laid out.
            Dispatcher.InvokeAsync(() => _hosts.GetValueOrDefault(activeId)?.FocusSession());
        }
    }

    private void OnAltReleased(object? sender, KeyEventArgs e)
    {
        // Alt pressed and released with nothing in between opens the first menu, but not while
        // focus is inside a session pane.
        if (e.SystemKey is Key.LeftAlt or Key.RightAlt && _altAlone && !InSession(Keyboard.FocusedElement as DependencyObject))
        {
            TitleRow.OpenFirstMenu();
            e.Handled = true;
        }
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // For example, Alt+F clears the flag, so releasing Alt afterwards does not open the menu.
        _altAlone = e.Key == Key.System
                    && e.SystemKey is Key.LeftAlt or Key.RightAlt
                    && !e.IsRepeat;
        base.OnPreviewKeyDown(e);
    }

    private static bool InSession(DependencyObject? element)
    {
        while (element is not null && element is not SessionHost)
            element = VisualTreeHelper.GetParent(element) ?? LogicalTreeHelper.GetParent(element);
        return element is SessionHost;
    }

    private void ShowLogs(Guid connectionId)
    {
        if (_vm.SidebarAutoHide)
        {
            // Only open the drawer when it is not already up; toggling would shut it.
            if (!_policy.IsOpen) _policy.Toggle(_clock.Elapsed);
        }
        else if (SidePanel.Visibility != Visibility.Visible)
        {
            // Docked with the list collapsed: re-expand it so the log is visible at all.
            ToggleDocked();
        }
        _vm.SidebarPane = MainViewModel.LogsPane;
        _vm.Logs.ShowConnection(connectionId);
    }

    private void ToggleConnections()
    {
        if (_vm.SidebarAutoHide) _policy.Toggle(_clock.Elapsed);
        else ToggleDocked();
    }

    private void ToggleDocked()
    {
        if (SidePanel.Visibility == Visibility.Visible)
        {
            // The width is kept before the column is zeroed, so reopening restores it.
            _treeWidth = TreeColumn.Width;
            SidePanel.Visibility = Visibility.Collapsed;
            TreeColumn.MinWidth = 0;
            TreeColumn.Width = new(0);
        }
        else
        {
            SidePanel.Visibility = Visibility.Visible;
            // 200 matches the lower bound the drawer's resize clamp uses.
            TreeColumn.MinWidth = 200;
            TreeColumn.Width = _treeWidth;
        }
    }

    // Auto-hide. The policy decides, in wall-clock time; this only draws what it decided.
    private void SetUpDrawer()
    {
        _policy = new AutoHidePolicy();
        _policy.Changed += OnDrawerChanged;
        _drawerTick = new System.Windows.Threading.DispatcherTimer
        { Interval = TimeSpan.FromMilliseconds(100) };
        _drawerTick.Tick += (_, _) =>
        {
            if (_drawer is null) return;
            // Every 100 ms the policy learns whether the cursor is over the drawer and whether
            // something holds it open.
            _policy.Tick(_clock.Elapsed, _drawer.ContainsCursor(), DrawerHeld());
        };
        // Context menus opened from the side panel keep the drawer open while they are up.
        EventManager.RegisterClassHandler(typeof(ContextMenu), ContextMenu.OpenedEvent,
            new RoutedEventHandler(OnContextMenuOpened));
        // Keep the drawer over the session area as it moves or resizes.
        SessionPanes.SizeChanged += (_, _) => PlaceDrawer();
        LocationChanged += (_, _) => PlaceDrawer();
        SizeChanged += (_, _) => PlaceDrawer();
        // Minimising the window closes the drawer.
        StateChanged += (_, _) =>
        {
            if (WindowState == WindowState.Minimized) _policy.Close();
            else PlaceDrawer();
        };
    }

    private void OnContextMenuOpened(object? sender, RoutedEventArgs e)
    {
        if (sender is ContextMenu menu && menu.PlacementTarget is DependencyObject target
            && SidePanel.IsAncestorOf(target))
            _panelMenus.Add(menu);
    }

    /// <summary>Whether the drawer should stay open regardless of the cursor: while either
    /// window is disabled by a dialog, while a context menu from the side panel is open, or
    /// while something inside the drawer holds the mouse capture.</summary>
    private bool DrawerHeld()
    {
        if (_drawer is null) return false;
        var blocked = !IsWindowEnabled(new WindowInteropHelper(this).Handle)
                   || !IsWindowEnabled(new WindowInteropHelper(_drawer).Handle);
        if (blocked) return true;
        // Menus are dropped here once closed, since no close event is handled.
        _panelMenus.RemoveWhere(menu => !menu.IsOpen);
        if (_panelMenus.Count > 0) return true;
        return Mouse.Captured is DependencyObject captured
            && _drawer.IsAncestorOf(captured);
    }

    /// <summary>Switch between the docked sidebar and the auto-hide drawer, keeping it closed.</summary>
    private void SetAutoHide(bool autoHide)
    {
        // The mode is read from where SidePanel lives: inside Body means docked. Asking for the
        // current mode does nothing.
        if (autoHide == (SidePanel.Parent != Body)) return;
        _policy.Close();
        if (autoHide)
        {
            if (SidePanel.Visibility == Visibility.Visible) _treeWidth = TreeColumn.Width;
            Body.Children.Remove(SidePanel); // one parent: the drawer adopts it while closed
            // Made visible here because, in auto-hide, the drawer window decides whether it shows.
            SidePanel.Visibility = Visibility.Visible;
            TreeColumn.MinWidth = 0;
            TreeColumn.Width = new(0);
            TreeLine.Visibility = TreeSplitter.Visibility = Visibility.Collapsed;
            // The drawer is created once and reused across mode switches.
            _drawer ??= NewDrawer();
            _drawer.Body = SidePanel;
        }
        else
        {
            if (_drawer is not null) _drawer.Body = null;
            // The Parent check keeps the panel from being inserted twice. Index 0 puts it first in
            // Body.
            if (SidePanel.Parent is null) Body.Children.Insert(0, SidePanel);
            Grid.SetColumn(SidePanel, 0);
            TreeLine.Visibility = TreeSplitter.Visibility = Visibility.Visible;
            TreeColumn.MinWidth = 200;
            TreeColumn.Width = _treeWidth;
        }
        _vm.SidebarAutoHide = autoHide;
    }

    private ConnectionsDrawer NewDrawer()
    {
        var drawer = new ConnectionsDrawer { Owner = this };
        drawer.EscapePressed += _policy.Close;
        drawer.Resized += delta =>
        {
            // For example, a 300 width dragged by +400 stops at 640.
            _treeWidth = new(Math.Clamp(_treeWidth.Value + delta, 200, 640));
            PlaceDrawer();
        };
        // The drawer is a window of its own, so copy the shortcuts across or they would do
        // nothing while it has focus.
        foreach (var binding in InputBindings.OfType<KeyBinding>())
            drawer.InputBindings.Add(new KeyBinding(binding.Command, (KeyGesture)binding.Gesture));
        return drawer;
    }

    private void OnDrawerChanged()
    {
        if (_drawer is null) return;
        if (_policy.IsOpen)
        {
            // The tick runs only while the drawer is open.
            _drawerTick!.Start();
            // Lay out first so the bounds the drawer opens to are current.
            UpdateLayout();
            _drawer.Open(DrawerBounds());
            SidePanel.FocusSearch();
            return;
        }
        _drawerTick!.Stop();
        // Read before Close, while IsActive still reflects whether the drawer had focus.
        var hadFocus = _drawer.IsActive;
        _drawer.Close(() =>
        {
            // Focus goes back to the session only when the drawer had taken it.
            if (!hadFocus) return;
            Activate();
            if (_vm.ActiveTab is { } tab)
                _hosts.GetValueOrDefault(tab.Id)?.FocusSession();
        });
    }

    private void PlaceDrawer()
    {
        if (_drawer?.IsVisible == true && _policy.IsOpen) _drawer.Place(DrawerBounds());
    }

    /// <summary>Screen bounds for the drawer: from the top left of the session area, as wide
    /// as the sidebar and as tall as the panes.</summary>
    private Rect DrawerBounds()
    {
        var origin = SessionPanes.PointToScreen(new System.Windows.Point(0, 0));
        var cap = SessionPanes.PointToScreen(
            new System.Windows.Point(_treeWidth.Value + 16, SessionPanes.ActualHeight));
        return new Rect(origin, cap);
    }

    // Placement
    private void RestorePlacement()
    {
        var saved = WindowPlacement.Load(App.Paths.WindowPath);
        if (saved is null)
        {
            // First launch: never larger than the work area, and centred on the screen.
            var work = SystemParameters.WorkArea;
            // For example, a 1200-wide work area caps the first window at 1080.
            Width = Math.Min(Width, work.Width * 0.9);
            Height = Math.Min(Height, work.Height * 0.9);
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            return;
        }
        // The saved position may no longer be on any screen; pull it back onto the desktop.
        var fit = saved.ClampTo(
            SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
            SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
        Left = fit.Left;
        Top = fit.Top;
        Width = fit.Width;
        Height = fit.Height;
        WindowStartupLocation = WindowStartupLocation.Manual;
        if (fit.Maximized) WindowState = WindowState.Maximized;
        // The saved width is applied even when auto-hide follows, so docking again returns to it.
        TreeColumn.Width = new(fit.TreeWidth);
        _treeWidth = TreeColumn.Width;
        // Applied once the window has loaded.
        _startAutoHide = fit.SidebarAutoHide;
        SidePanel.PropertiesHeight = fit.PropertiesHeight;
    }

    private void SavePlacement()
    {
        // Saves the normal-state geometry, so a maximised window reopens maximised with the right
        // size to restore to.
        var bounds = WindowState == WindowState.Normal
            ? new Rect(Left, Top, Width, Height)
            : RestoreBounds; // the restored geometry while maximised or minimised
        var sidebarVisible = SidePanel.Visibility == Visibility.Visible && !_vm.SidebarAutoHide;
        new WindowPlacement(bounds.Left, bounds.Top, bounds.Width, bounds.Height,
            WindowState == WindowState.Maximized, sidebarVisible ? TreeColumn.ActualWidth : _treeWidth.Value,
            SidePanel.PropertiesHeight,
            _vm.SidebarAutoHide).Save(App.Paths.WindowPath);
    }
}
