using System.ComponentModel;
using MRemoteWin.ViewModels;

namespace MRemoteWin.Views;

/// <summary>
/// The update prompt over an <see cref="UpdateViewModel"/>: install (download with progress, then
/// install on exit), skip this version, or later. Its answer stays in the view model's Choice;
/// closing the window any other way means later.
/// </summary>
public partial class UpdateWindow : AppWindow
{
    private readonly UpdateViewModel _update;

    public UpdateWindow(UpdateViewModel update)
    {
        InitializeComponent();
        _update = update;
        DataContext = update;
        // Finished closes the window. The handler is removed on Closed so the view model never
        // calls Close on a window that is already gone.
        update.Finished += Close;
        Closed += (_, _) => update.Finished -= Close;
    }

    // The download owns the dialog while it runs: Escape and the close button wait for it.
    protected override void OnClosing(CancelEventArgs e)
    {
        // The close is refused only while downloading. The base still runs, so Closing handlers
        // see the cancelled request.
        if (_update.IsDownloading) e.Cancel = true;
        base.OnClosing(e);
    }
}
