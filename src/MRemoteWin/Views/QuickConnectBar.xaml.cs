/*
 * Runs quick connect from the bar by passing the user's actions to the main view model's
 * QuickConnect part. Pressing Enter in the box or clicking Connect starts a connection. The
 * protocol and recent menus are built fresh on each click from the view model's current state, and
 * are shown directly under their buttons.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using MRemoteWin.Core;
using MRemoteWin.ViewModels;

namespace MRemoteWin.Views;

/// <summary>
/// The quick-connect bar: the protocol menu, the <c>user@host:port</c> box (Enter connects) and the
/// recently used destinations. The menus are built as they open, from the current state.
/// </summary>
public partial class QuickConnectBar : UserControl
{
    public QuickConnectBar()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Read again at every event, so it follows a changed DataContext; null unless the DataContext
    /// is a MainViewModel, and then each handler does nothing.
    /// </summary>
    private QuickConnectViewModel? Vm => (DataContext as MainViewModel)?.QuickConnect;

    private void OnEntryKey(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || Vm is not { } vm) return;
        vm.Connect();
        // Marks Enter handled so later handlers along the route skip it.
        e.Handled = true;
    }

    private void OnConnect(object sender, RoutedEventArgs e) => Vm?.Connect();

    private void OnProtocolMenu(object sender, RoutedEventArgs e)
    {
        if (Vm is not { } vm) return;
        var menu = NewMenu(ProtocolButton);
        foreach (var proto in QuickConnectViewModel.Protocols)
        {
            var item = new MenuItem { Header = ConnectionProtocols.Wire(proto), IsChecked = proto == vm.Proto };
            item.Click += (_, _) =>
            {
                vm.Proto = proto;
                // Puts the keyboard back in the box, ready for the destination.
                Entry.Focus();
            };
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    private void OnRecentMenu(object sender, RoutedEventArgs e)
    {
        if (Vm is not { } vm) return;
        var menu = NewMenu(RecentButton);
        foreach (var line in vm.History)
        {
            // A destination's underscores are text, not access keys.
            var item = new MenuItem { Header = line.Replace("_", "__") };
            item.Click += (_, _) => vm.ConnectRecent(line);
            menu.Items.Add(item);
        }
        // With an empty history the menu holds only the disabled Clear item, without a separator.
        if (vm.History.Count > 0) menu.Items.Add(new Separator());
        var clear = new MenuItem { Header = Strings.QuickConnectClear, IsEnabled = vm.History.Count > 0 };
        clear.Click += (_, _) => vm.ClearHistory();
        menu.Items.Add(clear);
        menu.IsOpen = true;
    }

    /// <summary>
    /// A new menu on every click, placed below the button it belongs to and opened by setting
    /// IsOpen.
    /// </summary>
    private static ContextMenu NewMenu(UIElement under) =>
        new() { PlacementTarget = under, Placement = PlacementMode.Bottom };
}
