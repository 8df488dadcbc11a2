/*
 * Hosts a sidebar that shows either a properties pane or a logs pane for the current
 * MainViewModel, with a connection tree search and a pin toggle. When the data context changes,
 * handlers move from the old view model to the new one, and both the pane and pin display are
 * redrawn. ShowPane is the one place that syncs the tab radio buttons and pane visibility from
 * SidebarPane and ShownTab. It runs whenever those values change or a tab is clicked. Search keys
 * and hit clicks drive the tree's search hits, and the pin button only raises TogglePinRequested
 * for the host to handle.
 */
using MRemoteWin.ViewModels;
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MRemoteWin.Views;

public partial class Sidebar : UserControl
{
    public Sidebar()
    {
        InitializeComponent();
        DataContextChanged += (_, e) =>
        {
            // Detaching from the replaced view model stops its events from still redrawing this
            // control or resetting the properties pane.
            if (e.OldValue is MainViewModel old)
            {
                old.Properties.PropertyChanged -= OnPropertiesChanged;
                old.PropertyChanged -= OnVmChanged;
                old.Tree.SelectionChanged -= Properties.Reset;
            }

            if (e.NewValue is MainViewModel vm)
            {
                vm.Properties.PropertyChanged += OnPropertiesChanged;
                vm.PropertyChanged += OnVmChanged;
                vm.Tree.SelectionChanged += Properties.Reset;
            }

            // This runs even when the new context is not a MainViewModel, so the pane falls back
            // to properties with the default tab and no pin state.
            ShowPane();
            ShowPinState();
        };
    }

    private MainViewModel? Vm => DataContext as MainViewModel;

    /// <summary>Current height of the details pane.</summary>
    public double PropertiesHeight
    {
        get => PropertiesRow.ActualHeight;
        // GridLength does not accept a negative height, so a value of -20 becomes 0.
        set => PropertiesRow.Height = new GridLength(Math.Max(0, value));
    }

    public void FocusSearch()
    {
        SearchBox.Focus();
        SearchBox.SelectAll();
    }

    private void OnVmChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainViewModel.SidebarPane))
        {
            ShowPane();
        }
        else if (e.PropertyName == nameof(MainViewModel.SidebarAutoHide))
        {
            ShowPinState();
        }
    }

    private void OnPaneTab(object sender, RoutedEventArgs e)
    {
        // Tags are either "logs" or a PropertiesTab name; a tag matching neither changes nothing,
        // but the ShowPane call below still puts the check marks back.
        if (Vm is null || sender is not RadioButton { Tag: string tag })
        {
            return;
        }

        if (tag == "logs")
        {
            Vm.SidebarPane = "logs";
        }
        else if (Enum.TryParse(tag, out PropertiesTab tab))
        {
            Vm.Properties.SelectedTab = tab;
            Vm.SidebarPane = "properties";
        }

        ShowPane();
    }

    private void ShowPane()
    {
        var logs = Vm?.SidebarPane == "logs";
        // Uses ShownTab rather than SelectedTab, so the checked button follows the tab actually
        // shown; the comparison depends on button tags matching the enum names.
        var active = logs ? "logs" : (Vm?.Properties.ShownTab ?? default).ToString();
        foreach (var button in PaneTabs.Children.OfType<RadioButton>())
        {
            button.IsChecked = (string)button.Tag == active;
        }

        Properties.Visibility = logs ? Visibility.Collapsed : Visibility.Visible;
        LogsView.Visibility = logs ? Visibility.Visible : Visibility.Collapsed;
        if (Vm is { } vm)
        {
            vm.Logs.IsPaneVisible = logs;
        }
    }

    /// <summary>Shows only the menu entries that fit the current selection.</summary>
    private void OnMenuOpened(object sender, RoutedEventArgs e)
    {
        if (Vm is not { } vm || sender is not ContextMenu menu)
        {
            return;
        }

        // Items tagged "single" hide when more than one item is selected, "folder" items show only
        // for exactly one selected folder, and other items keep their visibility.
        var multi = vm.Tree.SelectedIds.Count > 1;
        var folder = !multi && vm.Tree.Selected is { IsFolder: true };
        foreach (var item in menu.Items.OfType<FrameworkElement>())
        {
            item.Visibility = (item.Tag as string) switch
            {
                "single" => multi ? Visibility.Collapsed : Visibility.Visible,
                "folder" => folder ? Visibility.Visible : Visibility.Collapsed,
                _ => item.Visibility
            };
        }
    }

    private void OnSearchKey(object sender, KeyEventArgs e)
    {
        // Keys reach the search box unchanged unless a search is active.
        if (Vm is not { Tree.IsSearching: true } vm)
        {
            return;
        }

        switch (e.Key)
        {
            case Key.Down:
                vm.Tree.MoveHit(1);
                ShowHit(vm);
                break;
            case Key.Up:
                vm.Tree.MoveHit(-1);
                ShowHit(vm);
                break;
            // Enter with no hit selected falls through to default and stays unhandled.
            case Key.Enter when vm.Tree.SelectedHit is { }:
                vm.Connect();
                break;
            case Key.Escape:
                vm.Tree.EndSearch();
                Connections.Focus();
                break;
            default:
                return;
        }

        e.Handled = true;
    }

    private void OnHitClick(object sender, MouseButtonEventArgs e)
    {
        if (Vm is { } vm && sender is FrameworkElement { Tag: System.Guid id })
        {
            vm.Tree.PickHit(id);
            // One click picks the hit, and the second click of a double click connects to it.
            if (e.ClickCount == 2)
            {
                vm.Connect();
            }
        }
    }

    private void ShowHit(MainViewModel vm)
    {
        // No container exists for a hit whose item is not generated, and then nothing scrolls.
        if (vm.Tree.SelectedHit is { } hit && HitList.ItemContainerGenerator.ContainerFromItem(hit) is FrameworkElement element)
        {
            element.BringIntoView();
        }
    }

    public event System.Action? TogglePinRequested;

    private void OnTogglePin(object sender, RoutedEventArgs e) => TogglePinRequested?.Invoke();

    private void ShowPinState()
    {
        // A null view model counts as not auto-hiding.
        var pinned = Vm?.SidebarAutoHide == true;
        PinIcon.Data = (Geometry)FindResource(pinned ? "PinGeometry" : "SidebarGeometry");
        PinButton.ToolTip = pinned ? Strings.PinTooltip : Strings.AutoHideTooltip;
    }

    private void OnPropertiesChanged(object? sender, PropertyChangedEventArgs e)
    {
        // An empty or null property name means every property may have changed.
        if (e.PropertyName is nameof(PropertiesViewModel.ShownTab) or "" or null)
        {
            ShowPane();
        }
    }
}
