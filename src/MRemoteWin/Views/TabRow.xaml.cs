using MRemoteWin.ViewModels;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MRemoteWin.Views;

/// <summary>The connection tabs.</summary>
public partial class TabRow : UserControl
{
    /// <summary>Format carrying a session id between tabs.</summary>
    public const string DragFormat = "MRemoteWin.Session";

    public TabRow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Null when the DataContext is not a MainViewModel; the handlers then do nothing to tabs.
    /// </summary>
    private MainViewModel? Vm => DataContext as MainViewModel;

    private static SessionViewModel? TabAt(object source)
    {
        // For a press on a caption or on the close button, walk up to the tab item that wraps it.
        DependencyObject? node = source as DependencyObject;
        // The walk ends at null for a press outside any tab, and TabAt then gives null.
        while (node is not null and not ListBoxItem)
        {
            node = VisualTreeHelper.GetParent(node);
        }

        return (node as ListBoxItem)?.DataContext as SessionViewModel;
    }

    private void OnSelected(object sender, SelectionChangedEventArgs e)
    {
        if (Strip.SelectedItem is not SessionViewModel tab)
        {
            return;
        }

        Vm?.ActivateTab(tab);
        // Run after the new tab is laid out, to read its own position.
        Dispatcher.InvokeAsync(() =>
            (Strip.ItemContainerGenerator.ContainerFromItem(tab) as FrameworkElement)?.BringIntoView(),
            System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private Point _dragStart;
    private SessionViewModel? _dragTab;
    /// <summary>
    /// The band, in pixels, at each end of the scroller where a drag scrolls by 8 pixels per
    /// DragOver.
    /// </summary>
    private const double EdgeWidth = 24;

    private void OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (TabAt(e.OriginalSource) is not { } tab)
        {
            return;
        }

        if (e.ChangedButton == MouseButton.Middle)
        {
            Vm?.CloseTab(tab);
            e.Handled = true;
            return;
        }

        _dragStart = e.GetPosition(null);
        // Only the left button arms a drag. Other buttons still activate the tab.
        _dragTab = e.ChangedButton == MouseButton.Left ? tab : null;
        Vm?.ActivateTab(tab);
    }

    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed || _dragTab is null)
        {
            return;
        }

        var delta = e.GetPosition(null) - _dragStart;
        if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        var tab = _dragTab;
        // Cleared before DoDragDrop, which blocks until the drop ends, so one press starts at most
        // one drag.
        _dragTab = null;
        DragDrop.DoDragDrop(Strip, new DataObject(DragFormat, tab.Id), DragDropEffects.Move);
        // DoDragDrop has returned after a drop or a cancel; the line is hidden either way.
        DropLine.Visibility = Visibility.Collapsed;
    }

    /// <summary>The tab the dragged one would land before, or none to land at the end.</summary>
    private SessionViewModel? DropBefore(DragEventArgs e)
    {
        var x = e.GetPosition(Strip).X;
        foreach (var tab in Strip.Items.OfType<SessionViewModel>())
        {
            if (Strip.ItemContainerGenerator.ContainerFromItem(tab) is not FrameworkElement container)
            {
                // Tabs without a generated container are skipped.
                continue;
            }

            // The gap belongs to the nearer half of a tab, so a move either side of a tab is possible.
            if (x < container.TranslatePoint(default, Strip).X + container.ActualWidth / 2)
            {
                return tab;
            }
        }

        return null;
    }

    private void OnDragOver(object sender, DragEventArgs e)
    {
        // Marked handled even for other data, so nothing beneath acts on this drag.
        e.Handled = true;
        if (!e.Data.GetDataPresent(DragFormat))
        {
            e.Effects = DragDropEffects.None;
            return;
        }

        e.Effects = DragDropEffects.Move;
        ShowDropLine(DropBefore(e));

        // Let a long row scroll under the pointer, so a tab can be carried past the visible end.
        var x = e.GetPosition(Scroller).X;
        if (x < EdgeWidth)
        {
            Scroller.ScrollToHorizontalOffset(Scroller.HorizontalOffset - 8);
        }
        else if (x > Scroller.ActualWidth - EdgeWidth)
        {
            Scroller.ScrollToHorizontalOffset(Scroller.HorizontalOffset + 8);
        }
    }

    /// <summary>Marks the gap between tabs, since the move would otherwise give no sign of where.</summary>
    private void ShowDropLine(SessionViewModel? before)
    {
        // A null before means the end, so the line is drawn at the right edge of the last tab.
        var anchor = before ?? Strip.Items.OfType<SessionViewModel>().LastOrDefault();
        if (anchor is null ||
            Strip.ItemContainerGenerator.ContainerFromItem(anchor) is not FrameworkElement container)
        {
            return;
        }

        var x = container.TranslatePoint(new Point(before is null ? container.ActualWidth : 0, 0), DropLayer).X;
        Canvas.SetLeft(DropLine, x - 3);
        DropLine.Visibility = Visibility.Visible;
    }

    private void OnDragLeave(object sender, DragEventArgs e)
    {
        DropLine.Visibility = Visibility.Collapsed;
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        DropLine.Visibility = Visibility.Collapsed;
        // Data that is not a session id is ignored.
        if (e.Data.GetData(DragFormat) is not Guid id)
        {
            return;
        }

        Vm?.ReorderTab(id, DropBefore(e));
        e.Handled = true;
    }

    private void OnClose(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is SessionViewModel tab)
        {
            Vm?.CloseTab(tab);
        }
    }

    /// <summary>A panel picked in the menu's Move to panel list takes the active tab.</summary>
    private void OnMoveToPanel(object sender, RoutedEventArgs e)
    {
        if (Vm?.ActiveTab is { } tab && (e.OriginalSource as FrameworkElement)?.DataContext is PanelViewModel panel)
            Vm.MoveTab(tab.Id, panel);
    }

    private void OnWheel(object sender, MouseWheelEventArgs e)
    {
        // Hand the wheel to the strip so a long tab row scrolls sideways.
        Scroller.ScrollToHorizontalOffset(Scroller.HorizontalOffset - e.Delta / 3.0);
        e.Handled = true;
    }
}
