/*
 * Lets the user add, edit and delete external tool entries kept in a library file, and launch a
 * saved entry against one connection target. Every save or delete goes through a new
 * ExternalToolLibrary and then Reload, which re-reads the tools and reselects by Id. Run is
 * enabled only when the editor text matches the selected stored entry. Launching takes two steps:
 * OnRun prepares a launch into _pending and shows its preview, and only OnConfirmRun starts the
 * process. Any user edit or selection change clears _pending.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using Microsoft.Win32;
using MRemoteWin.Core;

namespace MRemoteWin.Views;

/// <summary>Manage and launch user-registered programs using the selected connection target.</summary>
public partial class ExternalToolsWindow : AppWindow
{
    private readonly ConnectionStore _store;
    private readonly ConnectionItem? _target;
    private List<ExternalTool> _tools = [];
    /// <summary>
    /// The launch whose preview is on screen. HideConfirm clears it whenever it collapses the
    /// confirm panel, so OnConfirmRun can only start what the user just saw.
    /// </summary>
    private ExternalToolLaunch? _pending;
    /// <summary>
    /// Set when the last Reload could not read the library. It keeps Save disabled until a later
    /// Reload succeeds.
    /// </summary>
    private bool _loadFailed;
    /// <summary>
    /// True while Show fills the text boxes from code, so OnEdited ignores the TextChanged events
    /// this raises.
    /// </summary>
    private bool _showing;

    public ExternalToolsWindow(ConnectionStore store, ConnectionItem? target)
    {
        _store = store;
        _target = target;
        InitializeComponent();
        TargetText.Text = target is null
            ? Strings.ExternalToolNoTarget
            : string.Format(Strings.ExternalToolTarget,
                ConnectionTrust.PromptText(target.Name), ConnectionTrust.PromptText(target.Host));
        // The library is first read once the window has loaded, so a load failure can be reported
        // in Status.
        Loaded += (_, _) => Reload();
        UpdateButtons();
    }

    /// <summary>
    /// A new library object is built for every reload, save and delete; none is kept between
    /// operations.
    /// </summary>
    private ExternalToolLibrary Library() => new(_store.Paths.ExternalToolsPath, _store.Backups);

    private ExternalTool? Selected => ToolList.SelectedItem as ExternalTool;

    /// <summary>
    /// Keeps the selected entry's Id so that saving replaces it. With nothing selected, each read
    /// makes a new Guid. The argument box gives one argument per line, with CRLF reduced to LF so
    /// no '\r' is left behind: "-u\r\nroot" becomes ["-u","root"]. An empty box gives no arguments.
    /// </summary>
    private ExternalTool Draft => new(
        Selected?.Id ?? Guid.NewGuid(),
        NameBox.Text.Trim(),
        ExeBox.Text.Trim(),
        ArgsBox.Text.Length == 0 ? [] : ArgsBox.Text.Replace("\r\n", "\n").Split('\n'));

    /// <summary>Whether the editor holds exactly the stored copy of this tool.</summary>
    private static bool SameTool(ExternalTool a, ExternalTool b) =>
        a.Id == b.Id && a.Name == b.Name && a.Executable == b.Executable
        && a.Arguments.SequenceEqual(b.Arguments);

    private void Reload(Guid? select = null)
    {
        try
        {
            _tools = [.. Library().Tools];
            _loadFailed = false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                     or FormatException or InvalidDataException
                                     or InvalidOperationException or KeyNotFoundException)
        {
            // Saving is off so the unreadable file is not overwritten; say why.
            _loadFailed = true;
            Status.Text = string.Format(Strings.ExternalToolLoadFailed, ex.Message);
        }
        // Reloaded entries are new objects, so the selection is restored by Id. An explicit select
        // wins over the current row.
        var keep = select ?? Selected?.Id;
        ToolList.ItemsSource = _tools;
        ToolList.SelectedItem = _tools.FirstOrDefault(t => t.Id == keep);
        // The kept Id is gone (for example, the row was deleted), so the editor is cleared.
        if (ToolList.SelectedItem is null) Show(null);
        UpdateButtons();
    }

    private void Show(ExternalTool? tool)
    {
        _showing = true;
        NameBox.Text = tool?.Name ?? "";
        ExeBox.Text = tool?.Executable ?? "";
        ArgsBox.Text = tool is null ? "" : string.Join(Environment.NewLine, tool.Arguments);
        _showing = false;
        HideConfirm();
    }

    private void UpdateButtons()
    {
        // While the markup is still loading the buttons may not be connected yet.
        if (DeleteButton is null) return;
        DeleteButton.IsEnabled = Selected is not null;
        // Save needs a readable library plus a name and an executable that are not blank after
        // trimming.
        SaveButton.IsEnabled = !_loadFailed && NameBox.Text.Trim().Length > 0 && ExeBox.Text.Trim().Length > 0;
        // Run starts exactly what is stored, so it stays off while the editor
        // holds an edit that has not been saved yet.
        RunButton.IsEnabled = _target is not null && Selected is { } saved && SameTool(Draft, saved);
    }

    private void HideConfirm()
    {
        _pending = null;
        ConfirmPanel.Visibility = Visibility.Collapsed;
    }

    private void OnSelection(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        Show(Selected);
        UpdateButtons();
    }

    private void OnEdited(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (_showing) return;
        HideConfirm();
        UpdateButtons();
    }

    private void OnNew(object sender, System.Windows.RoutedEventArgs e)
    {
        ToolList.SelectedItem = null;
        Show(null);
        Status.Text = "";
        NameBox.Focus();
        UpdateButtons();
    }

    private void OnBrowse(object sender, System.Windows.RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = Strings.ExternalToolBrowseTitle,
            Filter = Strings.ExternalToolFilter,
            CheckFileExists = true,
        };
        if (dialog.ShowDialog(this) != true) return;
        ExeBox.Text = dialog.FileName;
        if (NameBox.Text.Trim().Length == 0)
            NameBox.Text = System.IO.Path.GetFileNameWithoutExtension(dialog.FileName);
    }

    private void OnSave(object sender, System.Windows.RoutedEventArgs e)
    {
        // Draft is read once so that the Id saved and the Id reselected match. For a new tool,
        // each read would make a different Guid.
        var tool = Draft;
        try
        {
            Library().Save(tool);
            // Selecting the saved row runs OnSelection, which loads the stored copy into the
            // editor and so re-enables Run.
            Reload(tool.Id);
            Status.Text = Strings.ExternalToolSaved;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException or InvalidOperationException)
        {
            Status.Text = ex.Message;
            Reload();   // a refused save must not leave a half-edited, unsaved row in the list
        }
    }

    private void OnDelete(object sender, System.Windows.RoutedEventArgs e)
    {
        if (Selected is not { } tool) return;
        var answer = System.Windows.MessageBox.Show(
            this,
            string.Format(Strings.ExternalToolDeleteConfirm, tool.Name),
            Strings.ExternalToolsTitle,
            System.Windows.MessageBoxButton.OKCancel,
            System.Windows.MessageBoxImage.Question,
            System.Windows.MessageBoxResult.Cancel);
        // Cancel is the default button; any answer other than OK leaves the tool in place.
        if (answer != System.Windows.MessageBoxResult.OK) return;
        try
        {
            Library().Delete(tool.Id);
            Status.Text = "";
            Reload();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException or InvalidOperationException)
        {
            Status.Text = ex.Message;
            Reload();
        }
    }

    private void OnRun(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_target is null || Selected is not { } tool) return;
        try
        {
            // Fills the launch with the target and its stored username. If Prepare throws a
            // FormatException, only the message is shown and the confirm panel stays hidden.
            _pending = ExternalTools.Prepare(tool, _target, _store.Credentials(_target.Id).Username);
        }
        catch (FormatException ex)
        {
            Status.Text = ex.Message;
            return;
        }
        ConfirmTitle.Text = string.Format(Strings.ExternalToolConfirm, tool.Name);
        PreviewBox.Text = _pending.Preview;
        ConfirmPanel.Visibility = Visibility.Visible;
        Status.Text = "";
        ConfirmRunButton.Focus();
    }

    private void OnCancelRun(object sender, System.Windows.RoutedEventArgs e) => HideConfirm();

    private void OnConfirmRun(object sender, System.Windows.RoutedEventArgs e)
    {
        // _pending is captured and then cleared before starting, so a second confirm click finds
        // nothing to run.
        var launch = _pending;
        if (launch is null) return;
        HideConfirm();
        // A missing executable is reported with a specific message instead of a start error.
        if (!File.Exists(launch.Executable))
        {
            Status.Text = Strings.ExternalToolMissing;
            return;
        }
        try
        {
            // Disposing the Process object only releases its handle; the started program keeps
            // running.
            using var process = Process.Start(launch.StartInfo());
            Status.Text = Strings.ExternalToolStarted;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            Status.Text = string.Format(Strings.ExternalToolStartFailed, ex.Message);
        }
    }

    private void OnClose(object sender, System.Windows.RoutedEventArgs e) => Close();
}
