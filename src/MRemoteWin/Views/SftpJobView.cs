/*
 * Turns one transfer job snapshot into display values for the browser. Each newer snapshot goes
 * through Update, which replaces the held job and raises a single change notification so every
 * bound value is read again.
 */
using System.Windows;
using MRemoteWin.Core;
using MRemoteWin.ViewModels;

namespace MRemoteWin.Views;

/// <summary>Mutable presentation view of a transfer job; service events arrive off the UI thread.</summary>
internal sealed class SftpJobView(SftpJob job) : ObservableObject
{
    private SftpJob _job = job;

    public Guid Id => _job.Id;

    /// <summary>
    /// Shows the destination: the remote path for uploads, the local path for downloads.
    /// </summary>
    public string Path => ConnectionTrust.PromptText(_job.Direction == SftpDirection.Upload ? _job.Remote : _job.Local, 500);

    public string Direction => _job.Direction == SftpDirection.Upload ? Strings.SftpUploading : Strings.SftpDownloading;

    public string State => _job.State switch
    {
        SftpJobState.Queued => Strings.SftpQueued,
        SftpJobState.Running => Strings.SftpRunning,
        SftpJobState.Cancelling => Strings.SftpCancelling,
        SftpJobState.Completed => Strings.SftpCompleted,
        SftpJobState.Failed => Strings.SftpFailed,
        _ => Strings.SftpCancelled
    };

    public string Error => _job.Error ?? string.Empty;

    public bool CanCancel => _job.State is SftpJobState.Queued or SftpJobState.Running;

    /// <summary>
    /// Uses the byte ratio when a total is known, so 50 of 200 gives 25; otherwise shows 100 only
    /// once completed.
    /// </summary>
    public double Percent => _job.Total > 0 ? (double)_job.Transferred / _job.Total * 100.0 : _job.State == SftpJobState.Completed ? 100 : 0;

    public void Update(SftpJob value)
    {
        if (_job == value)
        {
            return;
        }

        _job = value;
        // An empty property name tells bindings that all properties changed.
        OnPropertyChanged(string.Empty);
    }
}
