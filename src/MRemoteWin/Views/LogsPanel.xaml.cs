using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MRemoteWin.Core;
using MRemoteWin.ViewModels;

namespace MRemoteWin.Views;

/// <summary>The tabbed bottom log panel: tail-following rows with expandable messages.</summary>
public partial class LogsPanel : System.Windows.Controls.UserControl
{
    private const double CollapsedHeight = 30;
    /// <summary>Expanded ids; bindings don't observe set membership, so the version
    /// property makes every visible row re-evaluate its height when a row's state flips.</summary>
    private readonly HashSet<Guid> _expanded = [];
    public static readonly DependencyProperty ExpandedVersionProperty =
        DependencyProperty.Register(nameof(ExpandedVersion), typeof(int), typeof(LogsPanel));
    private ScrollViewer? _scroller;
    private bool _atBottom = true;
    private bool _scrollQueued;
    private LogEntry? _menuEntry;

    public LogsPanel()
    {
        InitializeComponent();
        DataContextChanged += (_, e) =>
        {
            // Detached from a replaced view model so its later changes no longer scroll this
            // panel.
            if (e.OldValue is LogsViewModel old) old.Visible.CollectionChanged -= OnEntries;
            if (e.NewValue is LogsViewModel vm) vm.Visible.CollectionChanged += OnEntries;
        };
        // A panel that was hidden catches up to the newest rows once it becomes visible.
        IsVisibleChanged += (_, _) => { if (IsVisible) QueueScrollToEnd(); };
    }

    private LogsViewModel? Vm => DataContext as LogsViewModel;

    private void OnEntries(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset)
        {
            NewEntries.Visibility = Visibility.Collapsed;
            QueueScrollToEnd();
            return;
        }
        // Removes, moves and replacements leave the following state as it is.
        if (e.Action != System.Collections.Specialized.NotifyCollectionChangedAction.Add) return;
        if (_atBottom)
        {
            // The jump is deferred so the scroller's extent includes the new rows.
            QueueScrollToEnd();
        }
        else
        {
            // Not following: offer a jump to the new rows instead.
            NewEntries.Visibility = Visibility.Visible;
        }
    }

    private void QueueScrollToEnd()
    {
        if (_scrollQueued) return;
        _scrollQueued = true;
        // Loaded priority runs after layout, so the extent already includes the new rows; the flag
        // merges a burst of adds into one jump.
        Dispatcher.InvokeAsync(ScrollToEnd, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void ScrollToEnd()
    {
        // Cleared first so an add arriving after this jump can queue another.
        _scrollQueued = false;
        // The list's inner scroller exists only once its template is applied, so it is looked up
        // lazily and cached.
        _scroller ??= FindScroller(List);
        _scroller?.ScrollToEnd();
        _atBottom = true;
        NewEntries.Visibility = Visibility.Collapsed;
    }

    private void OnScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (e.OriginalSource is not ScrollViewer viewer) return;
        _scroller = viewer;
        // Extent-only changes come from row expansion and resizes: no user input, and
        // reading them as "scrolled up" would end following on the next appended entry.
        if (e.ExtentHeightChange != 0 && e.VerticalChange == 0) return;
        // Half-pixel tolerance absorbs fractional layout offsets: with ScrollableHeight 400.3, an
        // offset of 399.9 still counts as following.
        _atBottom = viewer.VerticalOffset >= viewer.ScrollableHeight - 0.5;
        if (_atBottom) NewEntries.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// The button jumps immediately because the extent is already current.
    /// </summary>
    private void OnNewEntries(object sender, RoutedEventArgs e) => ScrollToEnd();

    private static ScrollViewer? FindScroller(System.Windows.DependencyObject root)
    {
        if (root is ScrollViewer viewer) return viewer;
        int count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            var found = FindScroller(VisualTreeHelper.GetChild(root, i));
            if (found is not null) return found;
        }
        return null;
    }

    /// <summary>Expanded-row set version; bumped after each toggle so the height converter re-evaluates.</summary>
    public int ExpandedVersion
    {
        get => (int)GetValue(ExpandedVersionProperty);
        set => SetValue(ExpandedVersionProperty, value);
    }

    /// <summary>Collapsed message rows are exactly CollapsedHeight; expanded rows are unbounded.
    /// Parameters: [0] Id, [1] ExpandedVersion, [2] the panel (for its expansion set).</summary>
    public static System.Windows.Data.IMultiValueConverter MessageHeight { get; } = new HeightConverter();

    private sealed class HeightConverter : System.Windows.Data.IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Anything but exactly these three values leaves the row collapsed; the version is
            // never read, its change just reruns the binding.
            bool expanded = values is [Guid id, _, LogsPanel panel] && panel._expanded.Contains(id);
            // Infinity leaves an expanded row unbounded.
            return expanded ? double.PositiveInfinity : CollapsedHeight;
        }
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
            => throw new NotSupportedException();
    }

    /// <summary>Walks up to the clicked row (text blocks have no row of their own), so a click
    /// anywhere in a multi-line message toggles expansion; clicking empty panel space misses.</summary>
    private static LogEntry? EntryAt(object source)
    {
        for (DependencyObject? d = source as DependencyObject; d is not null; d = VisualTreeHelper.GetParent(d))
        {
            if (d is ListBoxItem { DataContext: LogEntry entry })
            {
                return entry;
            }
        }
        return null;
    }

    private void OnRowClick(object sender, MouseButtonEventArgs e)
    {
        if (EntryAt(e.OriginalSource) is not { } entry) return;
        if (!_expanded.Remove(entry.Id)) _expanded.Add(entry.Id);
        // Set membership raises no change, so this bump is what makes rows remeasure.
        ExpandedVersion++;
    }

    // The row under the pointer is the menu's target; over empty space no menu opens.
    private void OnMenuOpening(object sender, ContextMenuEventArgs e)
    {
        _menuEntry = EntryAt(e.OriginalSource);
        // Marking the event handled keeps the menu closed.
        if (_menuEntry is null) { e.Handled = true; return; }
        // Disabled when there is no view model or it refuses this entry.
        SelectConnectionItem.IsEnabled = Vm?.CanSelectConnection(_menuEntry) == true;
    }

    private void OnCopy(object sender, RoutedEventArgs e)
    {
        if (_menuEntry is null) return;
        // The clipboard can be held open by another process; a failed copy is dropped without an
        // error.
        try { System.Windows.Clipboard.SetText(_menuEntry.Message); }
        catch (System.Runtime.InteropServices.COMException) { }
    }

    private void OnSelectConnection(object sender, RoutedEventArgs e)
    {
        if (_menuEntry is not null) Vm?.SelectConnection(_menuEntry);
    }
}
