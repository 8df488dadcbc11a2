using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using MRemoteWin.Core;

namespace MRemoteWin.Views;

/// <summary>Shows the result of a TCP probe against a connection's host and port.</summary>
public partial class TcpTestWindow : AppWindow
{
    private readonly ConnectionItem _item;
    private TcpProbeResult? _result;
    private readonly CancellationTokenSource _closing = new();

    public TcpTestWindow(ConnectionItem item)
    {
        _item = item;
        InitializeComponent();
        // Both can come from an imported file, so a stray control character cannot reach the title.
        TargetText.Text = $"{ConnectionTrust.PromptText(item.Name, 200)} — {ConnectionTrust.PromptText(item.Host, 200)}:{item.Port}";
        // The seconds are truncated, so a 2.5 s timeout reads as 2.
        RunningText.Text = string.Format(Strings.TcpTestRunning, (int)TcpProbe.DefaultTimeout.TotalSeconds);
        // The probe starts once the window is shown; closing it cancels the probe through
        // _closing.
        Loaded += async (_, _) => await RunAsync();
        Closed += (_, _) => _closing.Cancel();
    }

    private async Task RunAsync()
    {
        RunningPanel.Visibility = Visibility.Visible;
        ResultText.Visibility = Visibility.Collapsed;
        // Both stay off during a run, so no second probe overlaps and an earlier result is not
        // copied mid-run.
        AgainButton.IsEnabled = CopyButton.IsEnabled = false;
        try
        {
            _result = await TcpProbe.RunAsync(_item.Host, _item.Port, cancellationToken: _closing.Token);
        }
        catch (OperationCanceledException)
        {
            // The window has closed, so the controls are left untouched.
            return;
        }

        RunningPanel.Visibility = Visibility.Collapsed;
        ResultText.Text = (_result.Succeeded ? "✔ " : "✖ ") + TcpProbe.Summary(_result);
        ResultText.Visibility = Visibility.Visible;
        AgainButton.IsEnabled = CopyButton.IsEnabled = true;
        // Clears any "copied" label left from the previous result.
        CopyButton.Content = Strings.TcpTestCopy;
    }

    private async void OnAgain(object sender, RoutedEventArgs e) => await RunAsync();

    private void OnCopy(object sender, RoutedEventArgs e)
    {
        if (_result is null)
        {
            return;
        }

        try
        {
            System.Windows.Clipboard.SetText(TcpProbe.Summary(_result));
            CopyButton.Content = Strings.TcpTestCopied;
        }
        catch (ExternalException)
        {
            // The clipboard can be held open elsewhere; the summary is still on screen to copy by hand.
        }
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
