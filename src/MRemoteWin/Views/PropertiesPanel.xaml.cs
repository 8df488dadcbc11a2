using System.ComponentModel;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using MRemoteWin.Platform;
using MRemoteWin.ViewModels;

namespace MRemoteWin.Views
{
    /// <summary>
    /// The contextual properties panel. The password is never bound: the
    /// typed value is handed to the ViewModel on commit, and the stored
    /// secret is read only when the readback button fires.
    /// </summary>
    public partial class PropertiesPanel : UserControl
    {
        // One notch of a WPF mouse wheel is 120 delta and would scroll 48
        // pixels; the explicit handler below routes it to the nearest
        // visible viewer so the icon picker still keeps its own scroll.
        private const double WheelPixels = 48;

        public PropertiesPanel()
        {
            InitializeComponent();
            // Clearing on every DataContext change keeps a password typed for one connection from
            // being committed to the next.
            DataContextChanged += (_, e) =>
            {
                if (e.OldValue is PropertiesViewModel oldVm)
                    oldVm.PropertyChanged -= PasswordStateChanged;
                if (e.NewValue is PropertiesViewModel newVm)
                    newVm.PropertyChanged += PasswordStateChanged;
                PasswordInput.Clear();
            };
        }

        // An external clear/readback/rollback can move CanEditPassword while
        // the typed box still holds a draft — clear it to keep each commit
        // traceable to a deliberate edit.
        private void PasswordStateChanged(object? sender, PropertyChangedEventArgs e)
        {
            // The name is compared as a string, so it must match the view model's property name
            // exactly. The box is cleared only when editing becomes unavailable.
            if (e.PropertyName == "CanEditPassword" &&
                Vm?.CanEditPassword != true)
                PasswordInput.Clear();
        }

        private PropertiesViewModel? Vm => DataContext as PropertiesViewModel;

        private void OnPasswordKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
                return;

            Commit();
            e.Handled = true;
        }

        /// <summary>
        /// Enter commits and clears the box. The LostFocus that may follow then finds it empty, so
        /// the value is never set twice.
        /// </summary>
        private void OnPasswordLostFocus(object sender, RoutedEventArgs e) => Commit();

        private void Commit()
        {
            // An empty box never commits, so leaving the field cannot wipe the stored password;
            // removal goes only through ClearPassword.
            if (PasswordInput.Password.Length == 0)
                return;

            // The newly typed value is the only secret material the editor
            // buffers in plain managed memory; commit hands it to the store
            // straight away.
            Vm?.SetPassword(PasswordInput.Password);
            PasswordInput.Clear();
        }

        private void OnClearPassword(object sender, RoutedEventArgs e) => Vm?.ClearPassword();

        private void OnCopyPassword(object sender, RoutedEventArgs e)
        {
            var secret = Vm?.StoredPassword();
            if (string.IsNullOrEmpty(secret) ||
                !SecretClipboard.Copy(secret))
                SystemSounds.Beep.Play(); // no stored secret, or the copy failed
        }

        private void OnBulkPasswordKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
                return;

            CommitBulk();
            e.Handled = true;
        }

        private void OnBulkPasswordLostFocus(object sender, RoutedEventArgs e) => CommitBulk();

        private void CommitBulk()
        {
            // The same rule as Commit: an empty bulk box changes nothing.
            if (BulkPasswordInput.Password.Length == 0)
                return;

            Vm?.SetBulkPassword(BulkPasswordInput.Password);
            BulkPasswordInput.Clear();
        }

        private void OnChooseSshKey(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = Strings.SshChooseKey,
                CheckFileExists = true,
            };
            // The dialog is owned by the panel's window, so it stays modal to it.
            if (dialog.ShowDialog(Window.GetWindow(this)) == true)
            {
                var vm = Vm;
                if (vm is not null) vm.IdentityFile = dialog.FileName;
            }
        }

        private void OnApplySshProfile(object sender, RoutedEventArgs e) => Vm?.ApplySshProfile();

        private void OnRefreshSshProfiles(object sender, RoutedEventArgs e) => Vm?.RefreshSshProfiles();

        private void OnSaveSshProfile(object sender, RoutedEventArgs e) => Vm?.SaveSshProfile();

        private void OnUpdateSshProfile(object sender, RoutedEventArgs e) => Vm?.SaveSshProfile(replace: true);

        private void OnDeleteSshProfile(object sender, RoutedEventArgs e) => Vm?.DeleteSshProfile();

        // A click anywhere in the picker closes it.
        private void OnIconPicked(object sender, RoutedEventArgs e) => IconButton.IsChecked = false;

        private void OnWheel(object sender, MouseWheelEventArgs e)
        {
            // When the nearest viewer is not this sender, the event is left unhandled and bubbles
            // on to the viewer that owns the source.
            if (sender is not ScrollViewer viewer ||
                NearestScroller(e.OriginalSource as DependencyObject) != viewer)
                return; // a grid inside handles its own wheel; pass the event on

            // A touchpad step smaller than a notch scales linearly: Delta 30 moves 12 pixels.
            viewer.ScrollToVerticalOffset(
                viewer.VerticalOffset - e.Delta * WheelPixels / 120.0);
            e.Handled = true;
        }

        // The visual parent chain from the source, stopping at whichever
        // viewer it reaches first. Popups are separate trees here, so the
        // two live viewers are the only stoppers.
        private ScrollViewer? NearestScroller(DependencyObject? d)
        {
            // Elements that are not Visual, such as text runs, have no visual parent, so the
            // logical parent is used. The result is null when the source is inside neither viewer.
            while (d is not null && d != PanelScroller && d != IconScroller)
                d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
            return d as ScrollViewer;
        }

        // Docked owners hide their panels instead of disposing them, so the
        // typed boxes are cleared explicitly at the grid's close points.
        public void Reset()
        {
            PasswordInput.Clear();
            BulkPasswordInput.Clear();
        }
    }
}
