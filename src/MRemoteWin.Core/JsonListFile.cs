using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace MRemoteWin.Core;

/// <summary>A small list kept as a JSON array in one file (the tool and SSH profile libraries).</summary>
internal static class JsonListFile
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        // A null where the file must hold a value makes the file unreadable, not a half-empty entry.
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true,
    };

    /// <summary>The list in the file; empty when there is no file. A file that cannot be read
    /// as the list throws InvalidDataException, so the caller does not write over it.</summary>
    public static List<T> Load<T>(string path)
    {
        // A missing file is an empty list, so a first run starts without an error.
        if (!File.Exists(path)) return [];
        try
        {
            var items = JsonSerializer.Deserialize<List<T>>(File.ReadAllBytes(path), Options);
            // A file holding just null, or a null element, is refused like any unreadable file
            // instead of being returned for the caller to trip on.
            return items is null || items.Exists(i => i is null) ? throw new InvalidDataException($"{path}: null") : items;
        }
        catch (JsonException ex)
        {
            // Every unreadable file surfaces as one exception type; the JsonException stays as the
            // inner exception.
            throw new InvalidDataException($"{path}: {ex.Message}", ex);
        }
    }

    /// <summary>Writes the list whole, keeping the previous file first when there are backups.</summary>
    public static void Save<T>(string path, List<T> items, Backups? backups)
    {
        // The backup is taken before the write, so it holds the previous contents.
        backups?.Keep(path);
        AtomicFile.Write(path, JsonSerializer.SerializeToUtf8Bytes(items, Options));
    }
}
