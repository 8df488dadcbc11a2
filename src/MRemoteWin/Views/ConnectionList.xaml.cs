using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MRemoteWin.ViewModels;

namespace MRemoteWin.Views;

/// <summary>
/// Sidebar tree — a single virtualised column so an unbounded connection
/// count renders only the rows on screen, in tree order. One pointer model:
///
/// Mouse     plain = move selection, ctrl = toggle one, shift = range.
///           Pressing a node of a multi-selection without modifiers starts
///           a drag and the click arrives on mouse-up, so pressing and
///           releasing selects that node alone — exactly Explorer.
/// Keyboard  arrows, page keys, home/end; right expands a folder, left
///           collapses it or steps to the parent; shift extends.
/// Drag      the whole selection moves. Where it lands is decided by
///           DropTarget, and the line lands exactly where that decision says.
/// </summary>
public partial class ConnectionList : UserControl
{
    /// <summary>
    /// Must equal the Height of the row template's Border in the XAML.
    /// </summary>
    public const double RowHeight = 23;
    private const double LevelWidth = 16;

    private Point _dragStart;
    private TreeNodeViewModel? _pressed;
    private bool _selectOnRelease;
    private readonly DispatcherTimer _spring = new()
    {
        Interval = TimeSpan.FromMilliseconds(700),
    };
    private TreeNodeViewModel? _springFolder;
    private double _wheelRows;

    public ConnectionList()
    {
        InitializeComponent();
        _spring.Tick += (_, _) => OpenSpringFolder();

        // Unsubscribing the old model stops its reveal requests from scrolling this view.
        DataContextChanged += (_, e) =>
        {
            if (e.OldValue is MainViewModel old)
            {
                old.Tree.RevealRequested -= ScrollIntoView;
            }

            if (e.NewValue is MainViewModel vm)
            {
                vm.Tree.RevealRequested += ScrollIntoView;
            }
        };
    }

    private MainViewModel? Vm => DataContext as MainViewModel;
    private ScrollViewer? Scroller =>
        List.Template.FindName("Scroller", List) as ScrollViewer;

    private static (bool Ctrl, bool Shift) Modifiers()
    {
        var m = Keyboard.Modifiers;
        return ((m & ModifierKeys.Control) != 0, (m & ModifierKeys.Shift) != 0);
    }

    // ---- Mouse -----------------------------------------------------------

    private void OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Focus is taken so key presses reach OnKeyDown.
        Focus();
        // Stale press state from a missed mouse-up is discarded.
        _pressed = null;
        _selectOnRelease = false;

        if (Vm is not { } vm || NodeAt(e.OriginalSource) is not { } node)
        {
            return;
        }

        e.Handled = true;

        if (OnChevron(e.OriginalSource))
        {
            vm.Tree.Toggle(node.Id);
            return;
        }

        if (e.ClickCount == 2)
        {
            if (node.IsFolder)
            {
                vm.Tree.Toggle(node.Id);
            }
            else
            {
                vm.Tree.Select(node.Id);
                vm.Connect();
            }

            return;
        }

        var (ctrl, shift) = Modifiers();
        // Pressing inside a multi-selection keeps it intact so the whole selection can be dragged.
        // OnMouseUp applies the single-row click if no drag started.
        if (!ctrl && !shift && node.IsSelected && vm.Tree.SelectedIds.Count > 1)
        {
            _selectOnRelease = true;
        }
        else
        {
            vm.Tree.Click(node.Id, ctrl, shift);
        }

        // Chevron and double-click presses return earlier, so they never start a drag.
        _pressed = node;
        _dragStart = e.GetPosition(this);
    }

    private void OnMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (_selectOnRelease && _pressed is { } node)
        {
            Vm?.Tree.Click(node.Id, false, false);
        }

        _selectOnRelease = false;
        _pressed = null;
    }

    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed
            || _pressed is null
            || Vm is not { } vm)
        {
            return;
        }

        if (!DragPolicy.ShouldStart(
            e.GetPosition(this) - _dragStart,
            new Size(SystemParameters.MinimumHorizontalDragDistance,
                     SystemParameters.MinimumVerticalDragDistance)))
        {
            return;
        }

        // DoDragDrop blocks until the drop or cancel, so the pending press is cleared first. A
        // mouse-up during the drag must not collapse the multi-selection.
        _pressed = null;
        _selectOnRelease = false;

        // This is a snapshot under the same Guid[] key that Dragged reads back.
        var ids = vm.Tree.SelectedIds.ToArray();
        DragDrop.DoDragDrop(List, new DataObject(typeof(Guid[]), ids), DragDropEffects.Move);
        // This runs after every drag, whether it dropped, was cancelled or left the window, and
        // clears the marker and spring timer.
        EndDrag();
    }

    private void OnRightMouseDown(object sender, MouseButtonEventArgs e)
    {
        Focus();
        if (Vm is not { } vm || NodeAt(e.OriginalSource) is not { } node)
        {
            return;
        }

        // The context menu acts on the selection, so right-clicking outside
        // it selects just that row first — Explorer's behaviour.
        if (!node.IsSelected)
        {
            vm.Tree.Click(node.Id, false, false);
        }
    }

    private static TreeNodeViewModel? NodeAt(object source) =>
        (source as FrameworkElement)?.DataContext as TreeNodeViewModel
        ?? (source is DependencyObject d
            ? FindParent<FrameworkElement>(d)?.DataContext as TreeNodeViewModel
            : null);

    private static T? FindParent<T>(DependencyObject element) where T : DependencyObject
    {
        while (element is not null and not T)
        {
            // VisualTreeHelper accepts only Visual or Visual3D, so content elements step up
            // through their logical parent.
            element = element is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(element)
                : LogicalTreeHelper.GetParent(element);
        }

        return element as T;
    }

    /// <summary>The expander glyph sits before a folder's label.</summary>
    private static bool OnChevron(object source)
    {
        // The walk stops at the first non-visual element.
        for (var d = source as DependencyObject; d is not null;
             d = d is Visual ? VisualTreeHelper.GetParent(d) : null)
        {
            if (d is FrameworkElement { Tag: string tag } && tag == "Chevron")
            {
                return true;
            }
        }

        return false;
    }

    // ---- Keyboard --------------------------------------------------------

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        // Keys typed into a TextBox are left to it.
        if (Vm is not { } vm || e.OriginalSource is TextBox)
        {
            return;
        }

        var extend = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
        switch (e.Key)
        {
            case Key.Up:
                vm.Tree.MoveSelection(-1, extend);
                break;
            case Key.Down:
                vm.Tree.MoveSelection(1, extend);
                break;
            case Key.PageUp:
                vm.Tree.MoveSelection(-PageRows, extend);
                break;
            case Key.PageDown:
                vm.Tree.MoveSelection(PageRows, extend);
                break;
            case Key.Home:
                // A step the size of the whole list is at least the distance to either end.
                vm.Tree.MoveSelection(-vm.Tree.Rows.Count, extend);
                break;
            case Key.End:
                vm.Tree.MoveSelection(vm.Tree.Rows.Count, extend);
                break;
            // Right on an expanded folder or a leaf falls to default and stays unhandled.
            case Key.Right
                when vm.Tree.Selected is { IsFolder: true, IsExpanded: false } expandable:
                vm.Tree.Toggle(expandable.Id);
                break;
            case Key.Left
                when vm.Tree.Selected is { IsFolder: true, IsExpanded: true }:
                vm.Tree.Toggle(vm.Tree.Selected!.Id);
                break;
            case Key.Left:
                if (vm.Tree.Selected is { } child && ParentRow(vm, child) is { } p)
                {
                    vm.Tree.Click(p.Id, false, false);
                    ScrollIntoView(p.Id);
                    break;
                }

                // When there is no parent row, the key is left unhandled.
                return;
            default:
                return;
        }

        e.Handled = true;
    }

    /// <summary>
    /// One row of the previous page stays visible. The fallback of 10 applies before the template
    /// supplies a scroller, and a page step is at least 1.
    /// </summary>
    private int PageRows => Math.Max(1, (int)(Scroller?.ViewportHeight ?? 10) - 1);

    /// <summary>The folder a row nests under. Rows are stored in depth-first
    /// order, so it is the nearest precedent at a shallower depth.</summary>
    private static TreeNodeViewModel? ParentRow(MainViewModel vm, TreeNodeViewModel node)
    {
        var rows = vm.Tree.Rows;
        // A node missing from Rows gives IndexOf -1, so the loop never runs and the result is
        // null.
        for (var i = rows.IndexOf(node) - 1; i >= 0; i--)
        {
            if (rows[i].Depth < node.Depth)
            {
                return rows[i];
            }
        }

        return null;
    }

    private void ScrollIntoView(Guid id)
    {
        if (Vm is not { } vm || Scroller is not { } scroller
            || vm.Tree.Node(id) is not { } node)
        {
            return;
        }

        var i = vm.Tree.Rows.IndexOf(node);
        if (i < 0)
        {
            return;
        }

        if (i < scroller.VerticalOffset)
        {
            scroller.ScrollToVerticalOffset(i);
        }
        else if (i >= scroller.VerticalOffset + scroller.ViewportHeight)
        {
            // This puts row i on the last visible line. With a viewport of 10, offset 5 and i =
            // 20, the new offset is 11.
            scroller.ScrollToVerticalOffset(i - scroller.ViewportHeight + 1);
        }
    }

    /// <summary>
    /// Mouse wheel, three whole rows per detent. Rounding every jump keeps
    /// the offset on a row boundary even against scrolls that do not go
    /// through this handler. Remainders accumulate so momentum is
    /// proportional to wheel velocity, the way Explorer behaves.
    /// </summary>
    private void OnWheel(object sender, MouseWheelEventArgs e)
    {
        if (Scroller is not { } scroller)
        {
            return;
        }

        e.Handled = true;
        // One detent is Delta 120, which gives 3 rows. The sign is flipped so a positive delta
        // scrolls up. A fine-grained Delta of 40 gives -1 row.
        var rows = -e.Delta * 3 / 120.0;
        // A leftover from the opposite direction is dropped rather than cancelling the new
        // movement.
        if (Math.Sign(rows) != Math.Sign(_wheelRows))
        {
            _wheelRows = 0;
        }

        _wheelRows += rows;
        // Truncate rounds toward zero, so the remainder keeps the sign of the scroll.
        var whole = Math.Truncate(_wheelRows);
        if (whole == 0)
        {
            return;
        }

        _wheelRows -= whole;
        scroller.ScrollToVerticalOffset(Math.Round(scroller.VerticalOffset) + whole);
    }

    private (int Row, double Fraction)? RowAt(Point p)
    {
        if (Vm is not { } vm || Scroller is not { } scroller)
        {
            return null;
        }

        var y = p.Y - List.Padding.Top;
        // VerticalOffset counts rows, not pixels, so the on-screen row is added to it. For
        // example, y = 50 gives floor(50 / 23) = 2, and with offset 5 that is row 7 with fraction
        // 50/23 - 2 ≈ 0.17.
        var row = (int)Math.Floor(y / RowHeight) + (int)scroller.VerticalOffset;
        // The row is computed before this check, but anything above the padding or past the last
        // row still maps to null.
        if (y < 0 || row >= vm.Tree.Rows.Count)
        {
            return null;
        }

        return (row, y / RowHeight - Math.Floor(y / RowHeight));
    }

    /// <summary>
    /// The drop the pointer position names, or null where the drag is
    /// refused (see <see cref="DropTarget.Allowed"/>). Below the last row
    /// appends to the root.
    /// </summary>
    private DropSpot? DropAt(DragEventArgs e, IReadOnlyList<Guid> ids)
    {
        if (Vm is not { } vm)
        {
            return null;
        }

        if (RowAt(e.GetPosition(List)) is not { } hit)
        {
            // Any spot RowAt cannot map appends to the root at int.MaxValue. Row is the last row
            // so the line draws under it, and a null Node puts it at depth 0.
            return new DropSpot(
                null, int.MaxValue, DropKind.After, vm.Tree.Rows.Count - 1, null);
        }

        var node = vm.Tree.Rows[hit.Row];
        if (!DropTarget.Allowed(vm.Store.Items, ids, node.Id))
        {
            return null;
        }

        var (parent, index, kind) = DropTarget.Compute(
            vm.Store.Items, node.Id, hit.Fraction, node.IsExpanded && node.HasChildren);
        return new DropSpot(parent, index, kind, hit.Row, node);
    }

    private static IReadOnlyList<Guid>? Dragged(DragEventArgs e) =>
        e.Data.GetData(typeof(Guid[])) as Guid[];

    private void OnDragOver(object sender, DragEventArgs e)
    {
        e.Handled = true;
        var drop = Dragged(e) is { } ids ? DropAt(e, ids) : null;
        e.Effects = drop is null ? DragDropEffects.None : DragDropEffects.Move;
        ShowDrop(drop);
        AutoScroll(e);

        // Hovering a collapsed node with children opens it after a pause.
        var hoveringFolder = drop is { Kind: DropKind.Into,
                                       Node.IsExpanded: false, Node.HasChildren: true }
            ? drop.Node
            : null;
        // DragOver fires continuously, so the timer restarts only when the hovered folder changes.
        // Otherwise the 700 ms pause would never elapse.
        if (!ReferenceEquals(hoveringFolder, _springFolder))
        {
            _springFolder = hoveringFolder;
            _spring.Stop();
            if (hoveringFolder is not null)
            {
                _spring.Start();
            }
        }
    }

    private void OpenSpringFolder()
    {
        // Stopping first makes the timer fire once per hover.
        _spring.Stop();
        // The folder may have been expanded meanwhile, and Toggle would collapse it again.
        if (_springFolder is { } folder && !folder.IsExpanded)
        {
            Vm?.Tree.Toggle(folder.Id);
        }
    }

    /// <summary>The insertion line between rows, or the outline box around a
    /// folder the drop would move into, positioned in viewport rows.</summary>
    private void ShowDrop(DropSpot? drop)
    {
        DropLine.Visibility = DropBox.Visibility = Visibility.Collapsed;
        if (drop is null || Scroller is not { } scroller)
        {
            return;
        }

        // For example, row 12 at offset 10 gives 2 × 23 plus the top padding.
        var top = (drop.Row - scroller.VerticalOffset) * RowHeight + List.Padding.Top;
        var left = List.Padding.Left;
        if (drop.Kind == DropKind.Into)
        {
            Canvas.SetLeft(DropBox, left);
            Canvas.SetTop(DropBox, top);
            DropBox.Width = Math.Max(0, ActualWidth - left - List.Padding.Right);
            DropBox.Height = RowHeight;
            DropBox.Visibility = Visibility.Visible;
            return;
        }

        var depth = drop.Node?.Depth ?? 0;
        if (drop.Node is { Id: var id } && drop.Parent == id)
        {
            // A run landing as a folder's first child has no row of its
            // own — the precedent is the folder, so the line is indented
            // one level deeper.
            depth++;
        }

        // One LevelWidth past the depth indent. Depth 1 starts at left + 32.
        var x = left + depth * LevelWidth + LevelWidth;
        var y = drop.Kind == DropKind.After ? top + RowHeight : top;
        Canvas.SetLeft(DropLine, x);
        Canvas.SetTop(DropLine, y - 1);
        DropLine.Width = Math.Max(0, ActualWidth - x - 6);
        DropLine.Visibility = Visibility.Visible;
    }

    private void AutoScroll(DragEventArgs e)
    {
        if (Scroller is not { } scroller)
        {
            return;
        }

        var y = e.GetPosition(scroller).Y;
        // Pointer within one row of either edge. The pace follows the DragOver rate.
        if (y < RowHeight)
        {
            scroller.LineUp();
        }
        else if (y > scroller.ActualHeight - RowHeight)
        {
            scroller.LineDown();
        }
    }

    private void OnDragLeave(object sender, DragEventArgs e)
    {
        var p = e.GetPosition(this);
        // DragLeave also fires when crossing between child elements. Only a pointer outside the
        // control's bounds ends the drag feedback.
        if (p.X < 0 || p.Y < 0 || p.X >= ActualWidth || p.Y >= ActualHeight)
        {
            EndDrag();
        }
    }

    private void EndDrag()
    {
        _spring.Stop();
        _springFolder = null;
        ShowDrop(null);
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        e.Handled = true;
        var ids = Dragged(e);
        // The spot is computed from the rows as displayed, before MoveMany rearranges them.
        var drop = ids is not null ? DropAt(e, ids) : null;
        EndDrag();
        if (drop is not null && ids is not null && Vm is { } vm)
        {
            vm.MoveMany(ids, drop.Parent, drop.Index);
        }
    }

    /// <summary>
    /// Row is the display row the marker anchors to. Node is null for a root append.
    /// </summary>
    private sealed record DropSpot(
        Guid? Parent, int Index, DropKind Kind, int Row, TreeNodeViewModel? Node);
}
