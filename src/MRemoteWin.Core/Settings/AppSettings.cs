using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using MRemoteWin.Core;

namespace MRemoteWin.Platform;

/// <summary>User settings that are not part of the app-state vault — chiefly theme
/// and logging levels, read before the vault opens (the log must exist before the
/// vault is even attempted, and a corrupt vault must not erase the logging choice).
/// Its own small plain-JSON file: settings carry no secret today, and reading them
/// without the master password is the entire point. If a future setting is sensitive
/// (a proxy password, say), it joins the vault then rather than weakening this one.</summary>
internal sealed record AppSettings(ThemeChoice Theme = ThemeChoice.System,
    LogLevel LogLevelFilter = LogLevel.Info, bool VerboseLogging = false,
    LanguageChoice Language = LanguageChoice.System,
    string? LastFilePath = null, string[]? RecentFiles = null, string? SkippedVersion = null,
    string[]? QuickConnectHistory = null, string? QuickConnectProtocol = null,
    bool StretchedScaling = false)
{
    /// <summary>
    /// Enums are stored by name, so reordering ThemeChoice, LogLevel or LanguageChoice members
    /// keeps saved files meaning the same. A name the enum lacks is a JsonException, and the
    /// defaults then apply.
    /// </summary>
    static readonly JsonSerializerOptions Options = new() { Converters = { new JsonStringEnumConverter() } };

    public static AppSettings Load(string path)
    {
        try
        {
            // A property missing from the file takes its parameter default. A file holding only
            // the JSON literal null yields null here, which also falls back to the defaults.
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllBytes(path), Options) ?? new();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // A missing, locked or malformed file gives the first-run defaults. Any other
            // exception still propagates.
            return new();
        }
    }

    /// <summary>Save exactly like the window placement: a settings file that failed to
    /// write cost nothing — the next launch uses the defaults, as on first run.</summary>
    public void Save(string path)
    {
        try
        {
            AtomicFile.Write(path, JsonSerializer.SerializeToUtf8Bytes(this, Options));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Settings are a convenience, never the app
        }
    }
}
