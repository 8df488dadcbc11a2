using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MRemoteWin.ViewModels;

namespace MRemoteWin.Views
{
    /// <summary>
    /// The tab row above the surface: click a tab to activate its panel,
    /// drop a session tab onto another panel, rename/close through the
    /// context menu or the close button.
    /// </summary>
    public partial class PanelStrip : UserControl
    {
        public PanelStrip()
        {
            InitializeComponent();
            // Moving the subscription with the DataContext stops an old view model from calling
            // into this strip.
            DataContextChanged += (_, e) =>
            {
                if (e.OldValue is MainViewModel old)
                    old.Sessions.PanelsChanged -= RevealActive;
                if (e.NewValue is MainViewModel vm)
                    vm.Sessions.PanelsChanged += RevealActive;
            };
        }

        /// <summary>
        /// After a panel is added or closed the active tab can sit outside
        /// the scroll viewport — bring it into view once the strip relayouts.
        /// </summary>
        private void RevealActive()
        {
            // Loaded priority runs after layout, so the new tab has a container and a position to
            // scroll to.
            Dispatcher.InvokeAsync(() =>
            {
                var active = Vm?.Panels.FirstOrDefault(p => p.IsActive);
                // ContainerFromItem gives null for a tab not yet generated; nothing is scrolled
                // then.
                if (active is not null &&
                    Items.ItemContainerGenerator.ContainerFromItem(active) is FrameworkElement tab)
                    tab.BringIntoView();
            },
            System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private MainViewModel? Vm => DataContext as MainViewModel;

        private static PanelViewModel? PanelOf(object? sender) =>
            (sender as FrameworkElement)?.DataContext as PanelViewModel;

        private void OnSelect(object sender, MouseButtonEventArgs e)
        {
            if (PanelOf(sender) is { } panel)
                Vm?.ActivatePanel(panel);
        }

        private void OnRename(object sender, RoutedEventArgs e)
        {
            if (PanelOf(sender) is { } panel)
                Vm?.RenamePanel(panel);
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            if (PanelOf(sender) is { } panel)
                Vm?.ClosePanel(panel);
            e.Handled = true; // the × must not also activate the tab
        }

        private void OnDragOver(object sender, DragEventArgs e)
        {
            // Only session tabs dragged from a TabRow are accepted; anything else shows the
            // no-drop cursor.
            e.Effects = e.Data.GetDataPresent(TabRow.DragFormat)
                ? DragDropEffects.Move : DragDropEffects.None;
            e.Handled = true;
        }

        private void OnDrop(object sender, DragEventArgs e)
        {
            // The drag data is the session's Guid, so the move is resolved in the view model
            // rather than through the dragged element.
            if (e.Data.GetData(TabRow.DragFormat) is Guid id &&
                PanelOf(sender) is { } panel)
                Vm?.MoveTab(id, panel);
            e.Handled = true;
        }

        /// <summary>
        /// One notch (Delta 120) moves 40 pixels. Wheeling up moves toward the first tab, and
        /// handling the event keeps an outer scroller from also moving.
        /// </summary>
        private void OnWheel(object sender, MouseWheelEventArgs e)
        {
            // The wheel pans the strip horizontally.
            Scroller.ScrollToHorizontalOffset(Scroller.HorizontalOffset - e.Delta / 3.0);
            e.Handled = true;
        }
    }
}
