using System;
using System.IO;

namespace MRemoteWin.Core;

/// <summary>Writes a file whole or not at all: a temporary file beside it, then a replace.</summary>
public static class AtomicFile
{
    public static void Write(string path, byte[] bytes)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
        Directory.CreateDirectory(directory);
        // The temporary file sits in the target's folder, so the move stays on one volume. A
        // random name keeps two writers apart.
        var temp = Path.Combine(directory, $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write))
            {
                stream.Write(bytes);
                // Flush(true) puts the bytes on disk before the name is switched over to them.
                stream.Flush(true);
            }
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            // Removes the temporary file when the write or the move failed; after a successful
            // move it no longer exists.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}
