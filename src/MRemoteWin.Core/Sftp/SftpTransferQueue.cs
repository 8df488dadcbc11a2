using System;
using System.Collections.Generic;
using System.Linq;

namespace MRemoteWin.Core;

public enum SftpDirection { Upload, Download }

public enum SftpJobState { Queued, Running, Cancelling, Completed, Failed, Cancelled }

/// <summary>One transfer of the queue, as it stood when read; the queue replaces it on each change.</summary>
public sealed record SftpJob(Guid Id, SftpDirection Direction, string Local, string Remote)
{
    public SftpJobState State { get; init; }
    public long Transferred { get; init; }
    public long Total { get; init; }
    public string? Error { get; init; }

    /// <summary>
    /// A finished job is never changed again: every transition below leaves these states as they
    /// are.
    /// </summary>
    internal bool Finished => State is SftpJobState.Completed or SftpJobState.Failed or SftpJobState.Cancelled;
}

/// <summary>
/// The SFTP window's transfers, run one at a time in the order they were added. A failure pauses
/// the queue until <see cref="Resume"/>. Thread-safe: the worker reports while the window reads.
/// </summary>
public sealed class SftpTransferQueue
{
    /// <summary>Most jobs waiting or running at once.</summary>
    public const int Capacity = 100;

    private readonly object _gate = new();
    private readonly List<SftpJob> _jobs = [];
    private bool _paused;

    public IReadOnlyList<SftpJob> Jobs { get { lock (_gate) return _jobs.ToArray(); } }

    /// <summary>True after a failure, until <see cref="Resume"/>.</summary>
    public bool Paused { get { lock (_gate) return _paused; } }

    /// <summary>Adds a transfer at the end; null when the queue is full.</summary>
    public SftpJob? Enqueue(SftpDirection direction, string local, string remote)
    {
        lock (_gate)
        {
            // Only unfinished jobs count, so finished ones kept until ClearFinished never block
            // new work.
            if (_jobs.Count(j => !j.Finished) >= Capacity) return null;
            var job = new SftpJob(Guid.NewGuid(), direction, local, remote);
            _jobs.Add(job);
            return job;
        }
    }

    /// <summary>Marks the first queued job running; false when paused or nothing waits.</summary>
    public bool Start(out SftpJob job)
    {
        lock (_gate)
        {
            // The job is null whenever this returns false.
            job = null!;
            if (_paused) return false;
            // One transfer at a time: a cancel the previous transfer never saw is settled now.
            SettleCancelling();
            // Jobs are replaced in place and never reordered, so the first Queued job is the
            // oldest waiting one.
            var index = _jobs.FindIndex(j => j.State == SftpJobState.Queued);
            if (index < 0) return false;
            // The list slot gets a new record. Snapshots already taken from Jobs keep the old one.
            job = _jobs[index] = _jobs[index] with { State = SftpJobState.Running };
            return true;
        }
    }

    /// <summary>Records progress; the final report (all bytes done) completes the job.</summary>
    public void Progress(Guid id, long done, long total) => Update(id, j => j.State is SftpJobState.Running or SftpJobState.Cancelling
        ? j with { Transferred = done, Total = total, State = done >= total ? SftpJobState.Completed : j.State }
        : j);

    /// <summary>A running job failed: the queue pauses. A job being cancelled ends cancelled instead.</summary>
    public void Fail(Guid id, string error) => Update(id, j =>
    {
        // A failure racing a cancel ends Cancelled, with no error and no pause.
        if (j.State == SftpJobState.Cancelling) return j with { State = SftpJobState.Cancelled };
        // A failure reported for a job that is not running is ignored.
        if (j.State != SftpJobState.Running) return j;
        _paused = true;
        return j with { State = SftpJobState.Failed, Error = error };
    });

    /// <summary>Cancels a job; true when it was running, so its transfer must be aborted.</summary>
    public bool Cancel(Guid id)
    {
        var running = false;
        Update(id, j =>
        {
            // This is decided under the lock; true means the caller must abort the transfer, e.g.
            // via CancelTransfer. A Cancelling job whose final progress arrives still becomes
            // Completed.
            running = j.State == SftpJobState.Running;
            return j.State switch
            {
                SftpJobState.Queued => j with { State = SftpJobState.Cancelled },
                SftpJobState.Running => j with { State = SftpJobState.Cancelling },
                _ => j,
            };
        });
        return running;
    }

    /// <summary>Removes completed, failed and cancelled jobs.</summary>
    public void ClearFinished()
    {
        // Running and Cancelling jobs stay.
        lock (_gate) _jobs.RemoveAll(j => j.Finished);
    }

    /// <summary>Lets the queued jobs run again after a pause.</summary>
    public void Resume()
    {
        lock (_gate)
        {
            _paused = false;
            SettleCancelling();
        }
    }

    /// <summary>
    /// This runs only when the next job is wanted. By then a worker that runs one transfer at a
    /// time has finished the previous one, so a leftover Cancelling job can end.
    /// </summary>
    private void SettleCancelling()
    {
        for (var i = 0; i < _jobs.Count; i++)
            if (_jobs[i].State == SftpJobState.Cancelling) _jobs[i] = _jobs[i] with { State = SftpJobState.Cancelled };
    }

    private void Update(Guid id, Func<SftpJob, SftpJob> change)
    {
        lock (_gate)
        {
            var index = _jobs.FindIndex(j => j.Id == id);
            // An unknown id, for example one already cleared, is ignored.
            if (index >= 0) _jobs[index] = change(_jobs[index]);
        }
    }
}
