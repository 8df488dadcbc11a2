using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MRemoteWin.Platform;

namespace MRemoteWin.Core;

/// <summary>The connection files used lately, newest first, and the last one, kept in the
/// settings file (or only in memory without one).</summary>
public sealed class FileHistory(string? settingsPath)
{
    private const int Limit = 10;

    /// <summary>
    /// The recent list is read once, here; later saves rewrite it from memory.
    /// </summary>
    private List<string> _recent = settingsPath is null ? [] : [.. AppSettings.Load(settingsPath).RecentFiles ?? []];

    public IReadOnlyList<string> Recent => _recent;
    public event Action? Changed;

    /// <summary>Opens the file named on the command line, else the last file used when it is still
    /// there; the store keeps its own file when neither opens.</summary>
    public void Launch(ConnectionStore store, string? file)
    {
        // The last path is read fresh from the settings file at each launch.
        var last = settingsPath is null ? null : AppSettings.Load(settingsPath).LastFilePath;
        // A command-line file that fails to open does not fall back to the last file.
        if (file is not null && store.Open(file)) Opened(store.FilePath);
        else if (file is null && last is not null && File.Exists(last) && store.Open(last)) Opened(store.FilePath);
    }

    /// <summary>The file was opened or saved as: it becomes the last one and heads the list.</summary>
    public void Opened(string path)
    {
        path = Path.GetFullPath(path);
        // For example, reopening the third file moves it to the front; the list never grows past
        // 10.
        _recent = _recent.Where(p => !SamePath(p, path)).Prepend(path).Take(Limit).ToList();
        Save(path);
    }

    public void Remove(string path)
    {
        _recent = _recent.Where(p => !SamePath(p, path)).ToList();
        Save(null);
    }

    public void Clear()
    {
        _recent = [];
        Save(null);
    }

    private void Save(string? last)
    {
        if (settingsPath is not null)
        {
            var settings = AppSettings.Load(settingsPath);
            (settings with { LastFilePath = last ?? settings.LastFilePath, RecentFiles = [.. _recent] }).Save(settingsPath);
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Paths are compared in full form, and without regard to case on Windows.
    /// </summary>
    private static bool SamePath(string a, string b) =>
        string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
}
