using MRemoteWin.Updates;

namespace MRemoteWin.ViewModels;

/// <summary>The dialog's answer; <see cref="UpdateViewModel.Choice"/> holds it once it closes.</summary>
public enum UpdateChoice { Later, Skip, Install }

/// <summary>
/// The update prompt.
/// </summary>
public sealed class UpdateViewModel : ObservableObject
{
    private readonly IUpdateFeed _feed;
    private readonly AvailableUpdate _update;
    private int _progress;
    private bool _isDownloading;
    private string? _error;

    public UpdateViewModel(IUpdateFeed feed, AvailableUpdate update)
    {
        _feed = feed;
        _update = update;
        Versions = string.Format(Strings.UpdateVersions, feed.CurrentVersion, update.Version);
        InstallCommand = new(() => InstallAsync(), () => !IsDownloading);
        SkipCommand = new(Skip, () => !IsDownloading);
        LaterCommand = new(Later, () => !IsDownloading);
    }

    /// <summary>"Your version: …, available version: …".</summary>
    public string Versions { get; }
    public string? Notes => _update.Notes;
    public bool HasNotes => !string.IsNullOrWhiteSpace(_update.Notes);

    public int Progress
    {
        get => _progress;
        private set
        {
            // ProgressText is derived from Progress, so it needs its own notice.
            if (Set(ref _progress, value)) OnPropertyChanged(nameof(ProgressText));
        }
    }
    public string ProgressText => string.Format(Strings.UpdateDownloading, Progress);
    /// <summary>While true, every button is off: the download owns the dialog.</summary>
    public bool IsDownloading
    {
        get => _isDownloading;
        private set
        {
            // Makes WPF ask each command's CanExecute again, so the buttons grey out and come back
            // with the flag.
            if (Set(ref _isDownloading, value)) System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }
    }
    public string? Error
    {
        get => _error;
        private set => Set(ref _error, value);
    }

    /// <summary>
    /// Starts as Later, the first enum value, until Finish sets it.
    /// </summary>
    public UpdateChoice Choice { get; private set; }
    /// <summary>Raised right before the dialog closes, so the view can drop its handlers.</summary>
    public event Action? Finished;

    public RelayCommand InstallCommand { get; }
    public RelayCommand SkipCommand { get; }
    public RelayCommand LaterCommand { get; }

    public async Task InstallAsync()
    {
        // The button can fire again before the busy flag shows up, which would start the
        // same download twice.
        if (IsDownloading) return;
        IsDownloading = true;
        Error = null;
        try
        {
            // Each progress report goes through the setter, which also refreshes ProgressText.
            await _feed.DownloadAsync(_update, p => Progress = p);
        }
        catch (Exception e)
        {
            // The early return keeps the dialog open with the message. The finally block still
            // clears the flag, so the buttons come back for a retry.
            Error = string.Format(Strings.UpdateDownloadFailed, e.Message);
            return;
        }
        finally { IsDownloading = false; }
        // Reached only after a download that did not throw, and after the finally block has
        // cleared the busy flag.
        Finish(UpdateChoice.Install);
    }

    public void Skip() => Finish(UpdateChoice.Skip);
    public void Later() => Finish(UpdateChoice.Later);

    private void Finish(UpdateChoice choice)
    {
        // Set before the event is raised, so handlers already read the final answer.
        Choice = choice;
        Finished?.Invoke();
    }
}
