using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace MRemoteWin.Core;

/// <summary>One kept copy of a file: where it is and when it was taken.</summary>
public sealed record BackupEntry(string Path, string Original, DateTime Taken);

/// <summary>
/// The previous copies of the program's files: before a file is overwritten its current
/// content is copied into the backups folder, and the newest few copies per file are kept.
/// </summary>
public sealed class Backups(string directory, int keepPerFile = 5)
{
    private const string Stamp = "yyyyMMdd-HHmmss-fff";

    public string Directory { get; } = directory;

    /// <summary>Copies the file as it is now, if it exists; older copies past the limit go.</summary>
    public BackupEntry? Keep(string path)
    {
        if (!File.Exists(path)) return null;
        System.IO.Directory.CreateDirectory(Directory);
        var name = Path.GetFileName(path);
        var copy = Path.Combine(Directory, $"{name}.{DateTime.Now.ToString(Stamp, CultureInfo.InvariantCulture)}.bak");
        for (var n = 1; File.Exists(copy); n++)
            copy = Path.Combine(Directory, $"{name}.{DateTime.Now.ToString(Stamp, CultureInfo.InvariantCulture)}-{n}.bak");
        File.Copy(path, copy);
        foreach (var old in List(path).Skip(keepPerFile)) File.Delete(old.Path);
        return new BackupEntry(copy, path, File.GetLastWriteTime(copy));
    }

    /// <summary>The kept copies of a file, newest first (a same-moment copy's "-n" suffix sorts after its stamp).</summary>
    public IReadOnlyList<BackupEntry> List(string path)
    {
        if (!System.IO.Directory.Exists(Directory)) return [];
        var name = Path.GetFileName(path);
        return System.IO.Directory.GetFiles(Directory, name + ".*.bak")
            .Select(f => new BackupEntry(f, path, File.GetLastWriteTime(f)))
            .OrderByDescending(e => Path.GetFileNameWithoutExtension(e.Path), StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>Puts a kept copy back in place of its file, keeping the file as it is now first.</summary>
    public void Restore(BackupEntry entry)
    {
        var bytes = File.ReadAllBytes(entry.Path);
        Keep(entry.Original);
        AtomicFile.Write(entry.Original, bytes);
    }
}
