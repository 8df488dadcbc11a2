namespace MRemoteWin.Updates;

/// <summary>Where newer builds come from, and how one is put in place.</summary>
public interface IUpdateFeed
{
    /// <summary>The running build's version.</summary>
    string CurrentVersion { get; }

    /// <summary>The newest build when it is newer than this one, else null.</summary>
    Task<AvailableUpdate?> CheckAsync();

    /// <summary>Fetches <paramref name="update"/>, reporting percent done to <paramref name="progress"/>.</summary>
    Task DownloadAsync(AvailableUpdate update, Action<int> progress);

    /// <summary>Installs the downloaded <paramref name="update"/> once the program has exited.</summary>
    void ApplyOnExit(AvailableUpdate update);
}
