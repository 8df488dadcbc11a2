using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using MRemoteWin.ViewModels;

namespace MRemoteWin.Views;

/// <summary>
/// The title bar's row: the File, Session, View and Tools menus over the MainViewModel's commands,
/// the open file's name, and the requests only the main window can answer (it owns the sidebar,
/// the tool windows and closing).
/// </summary>
public partial class TitleRow : UserControl
{
    // How long the "Saved" notice stays up.
    private readonly DispatcherTimer _savedTimer = new() { Interval = TimeSpan.FromSeconds(2) };

    public TitleRow()
    {
        InitializeComponent();
        // Stopping in the tick makes the notice hide once, 2 seconds after the last time ShowSaved
        // turned true.
        _savedTimer.Tick += (_, _) =>
        {
            _savedTimer.Stop();
            if (Vm is { } vm) vm.ShowSaved = false;
        };
        // The handler moves with the DataContext, so a replaced view model no longer restarts the
        // timer and no longer holds a reference to this control.
        DataContextChanged += (_, e) =>
        {
            if (e.OldValue is MainViewModel old) old.PropertyChanged -= OnVmChanged;
            if (e.NewValue is MainViewModel vm) vm.PropertyChanged += OnVmChanged;
        };
    }

    private MainViewModel? Vm => DataContext as MainViewModel;

    public event Action? ToggleConnectionsRequested;
    public event Action? TogglePinRequested;
    public event Action? ExitRequested;
    public event Action? DiagnosticsRequested;
    public event Action? SftpRequested;
    public event Action? RecoveryRequested;
    public event Action? TcpTestRequested;
    public event Action? ExternalToolsRequested;

    /// <summary>Opens the File menu with the keyboard in it, as a lone Alt press does.</summary>
    public void OpenFirstMenu()
    {
        // Focus comes first so that keyboard navigation starts inside the menu once it opens.
        FileMenu.Focus();
        FileMenu.IsSubmenuOpen = true;
    }

    private void OnVmChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a change to true counts. Stopping before starting restarts the interval, so a
        // second save within 2 s keeps the notice up for another full 2 s.
        if (e.PropertyName != nameof(MainViewModel.ShowSaved) || Vm is not { ShowSaved: true }) return;
        _savedTimer.Stop();
        _savedTimer.Start();
    }

    // The recent files are read as the menu opens, so the list is always the current one.
    private void OnFileMenuOpened(object sender, RoutedEventArgs e)
    {
        // Opened bubbles up from submenus, Recent included. Reacting only to File itself keeps an
        // open Recent from rebuilding its own items.
        if (e.OriginalSource != FileMenu || Vm is not { } vm) return;
        RecentMenu.Items.Clear();
        foreach (var path in vm.RecentFiles)
        {
            // A path's underscores are text, not access keys.
            var item = new MenuItem { Header = path.Replace("_", "__") };
            // Each entry captures its own path, because the foreach variable is fresh on every
            // iteration.
            item.Click += (_, _) => vm.OpenRecent(path);
            RecentMenu.Items.Add(item);
        }
        // Clear Recent is always there. The separator is only added when there are entries above
        // it.
        if (vm.RecentFiles.Count > 0) RecentMenu.Items.Add(new Separator());
        RecentMenu.Items.Add(new MenuItem { Header = Strings.MenuClearRecent, Command = vm.ClearRecentCommand });
    }

    private void OnViewMenuOpened(object sender, RoutedEventArgs e)
    {
        // This has the same guard as the File menu, because submenu openings bubble up to here.
        if (e.OriginalSource != ViewMenu) return;
        foreach (var item in ThemeMenu.Items)
            if (item is MenuItem { Tag: ThemeChoice choice } entry) entry.IsChecked = choice == Theme.Choice;
    }

    private void OnTheme(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem { Tag: ThemeChoice choice }) Theme.Set(choice);
    }

    private void OnToggleConnections(object sender, RoutedEventArgs e) => ToggleConnectionsRequested?.Invoke();
    private void OnTogglePin(object sender, RoutedEventArgs e) => TogglePinRequested?.Invoke();
    private void OnExit(object sender, RoutedEventArgs e) => ExitRequested?.Invoke();
    private void OnDiagnostics(object sender, RoutedEventArgs e) => DiagnosticsRequested?.Invoke();
    private void OnSftp(object sender, RoutedEventArgs e) => SftpRequested?.Invoke();
    private void OnRecovery(object sender, RoutedEventArgs e) => RecoveryRequested?.Invoke();
    private void OnTcpTest(object sender, RoutedEventArgs e) => TcpTestRequested?.Invoke();
    private void OnExternalTools(object sender, RoutedEventArgs e) => ExternalToolsRequested?.Invoke();
}
