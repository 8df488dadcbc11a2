/*
 * Shows the app and OS line and the state of each optional component, and builds a plain-text
 * report for the clipboard. RefreshAsync runs once on load and again on each Refresh click. It
 * disables both buttons, runs ComponentDiagnostics.Collect on the thread pool, turns each check
 * into a row, and rebuilds the report. The _closed flag stops a check that finishes after the
 * window has closed from touching its controls.
 */
using System.Runtime.InteropServices;
using System.Windows;
using MRemoteWin.Core;
using MRemoteWin.Platform;

namespace MRemoteWin.Views;

/// <summary>
/// The state of the optional components, with a report that can be copied.  The checks run off
/// the UI thread once the window has loaded, so the window paints first.
/// </summary>
public partial class DiagnosticsWindow
{
    public DiagnosticsWindow()
    {
        InitializeComponent();

        SystemInfo.Text = $"{AppInfo.Name} {AppInfo.Version} · {RuntimeInformation.OSDescription} · "
                        + RuntimeInformation.ProcessArchitecture;

        Loaded += async (_, _) => await RefreshAsync();
        // Set here so that a RefreshAsync still awaiting the checks can notice the close.
        Closed += (_, _) => _closed = true;
    }

    private bool _closed;
    private string _report = "";

    private async Task RefreshAsync()
    {
        // A disabled Refresh button means a check is already running, so a second call returns at
        // once.
        if (!RefreshButton.IsEnabled) return;
        RefreshButton.IsEnabled = CopyButton.IsEnabled = false;
        RefreshButton.Content = Strings.DiagnosticsChecking;
        CopyStatus.Text = "";

        var checks = await Task.Run(ComponentDiagnostics.Collect);
        // Leaves the buttons disabled, since the window is already gone.
        if (_closed) return;

        // Any state other than Available or Missing is labelled as failed.
        var rows = checks.Select(check => new Row(
            check.Name,
            check.State switch
            {
                ComponentState.Available => Strings.DiagnosticsAvailable,
                ComponentState.Missing => Strings.DiagnosticsMissing,
                _ => Strings.DiagnosticsFailed,
            },
            check.Detail,
            check.Remedy)).ToList();
        Results.ItemsSource = rows;

        // Each entry reads "Name: Status", then the detail, then the remedy only when it is
        // non-empty, with a blank line between entries.
        _report = SystemInfo.Text + "\n" + Strings.DiagnosticsNote + "\n\n"
                + string.Join("\n\n", rows.Select(r =>
                    $"{r.Name}: {r.Status}\n{r.Detail}" + (r.Remedy.Length == 0 ? "" : "\n" + r.Remedy)));

        RefreshButton.Content = Strings.DiagnosticsRefresh;
        RefreshButton.IsEnabled = CopyButton.IsEnabled = true;
    }

    private async void OnRefresh(object sender, RoutedEventArgs e) => await RefreshAsync();

    private void OnClose(object sender, RoutedEventArgs e) => Close();

    private void OnCopy(object sender, RoutedEventArgs e)
    {
        try
        {
            // Clipboard failures surface as COMException and are reported in CopyStatus instead of
            // escaping the handler.
            System.Windows.Clipboard.SetText(_report);
            CopyStatus.Text = Strings.DiagnosticsCopied;
        }
        catch (COMException)
        {
            CopyStatus.Text = Strings.DiagnosticsCopyFailed;
        }
    }

    private sealed record Row(string Name, string Status, string Detail, string Remedy);
}
