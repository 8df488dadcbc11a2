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
    public string Directory { get; } = directory;

    /// <summary>Copies the file as it is now, if it exists; older copies past the limit go.</summary>
    public BackupEntry? Keep(string path)
    {
        if (!File.Exists(path)) return null;
        System.IO.Directory.CreateDirectory(Directory);
        var now = DateTime.Now;
        // NewPath stamps in UTC, so a local clock set back does not misorder the copies.
        var copy = StampedFiles.NewPath(Directory, Prefix(path), now, ".bak");
        File.Copy(path, copy);
        File.SetLastWriteTime(copy, now); // a copy keeps its source's time; Taken is when it was made
        // List is newest first, so skipping keepPerFile keeps the newest, including the copy just
        // made. With 5 kept, a sixth copy deletes the oldest.
        foreach (var old in List(path).Skip(keepPerFile)) File.Delete(old.Path);
        // Taken is read back from the file, as List does, so both report the same time.
        return new BackupEntry(copy, path, File.GetLastWriteTime(copy));
    }

    /// <summary>The kept copies of a file, newest first.</summary>
    public IReadOnlyList<BackupEntry> List(string path)
    {
        // No folder yet means no copies, rather than an exception from GetFiles.
        if (!System.IO.Directory.Exists(Directory)) return [];
        return StampedFiles.NewestFirst(Directory, Prefix(path), ".bak")
            .Select(f => new BackupEntry(f, path, File.GetLastWriteTime(f)))
            .ToList();
    }

    /// <summary>Puts a kept copy back in place of its file, keeping the file as it is now first.</summary>
    public void Restore(BackupEntry entry)
    {
        // Read before Keep: keeping the current file may prune this very copy when it is the
        // oldest past the limit.
        var bytes = File.ReadAllBytes(entry.Path);
        Keep(entry.Original);
        AtomicFile.Write(entry.Original, bytes);
    }

    /// <summary>A file's copies are named after its name and a short hash of its full path, so two
    /// same-named files in two folders keep their own copies.</summary>
    private static string Prefix(string path) =>
        $"{Path.GetFileName(path)}.{ConnectionTrust.Hash(Path.GetFullPath(path))[..8]}.";
}

/// <summary>
/// Files named after the moment they were made: prefix, stamp, extension. A file made in the same
/// moment as another gets "-n" after the stamp, which sorts it after its twin, so the names' ordinal
/// order is the files' age.
/// </summary>
internal static class StampedFiles
{
    /// <summary>A path in the folder that no file holds yet, stamped with <paramref name="time"/> in UTC,
    /// so a local clock set back (daylight saving, a new time zone) does not upset the order.</summary>
    public static string NewPath(string directory, string prefix, DateTimeOffset time, string extension)
    {
        // A fixed width of 8 date digits, 6 time digits and 3 millisecond digits, so ordinal order
        // is time order.
        var stamped = prefix + time.UtcDateTime.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture);
        var path = Path.Combine(directory, stamped + extension);
        // A twin gets -1, -2 and so on. Names are compared without the extension, so the plain
        // stamp, a prefix of its twin's, sorts first.
        for (var n = 1; File.Exists(path); n++) path = Path.Combine(directory, $"{stamped}-{n}{extension}");
        return path;
    }

    /// <summary>The folder's files with the prefix and extension, newest first.</summary>
    public static IEnumerable<string> NewestFirst(string directory, string prefix, string extension) =>
        Directory.GetFiles(directory, prefix + "*" + extension)
            .OrderByDescending(Path.GetFileNameWithoutExtension, StringComparer.Ordinal);
}
