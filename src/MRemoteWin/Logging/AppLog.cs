using MRemoteWin.Core;
using MRemoteWin.Platform;

namespace MRemoteWin.Logging;

/// <summary>The process-wide log sink. A singleton because every subsystem logs and the
/// panel renders one list. Started before the vault is even asked for its password,
/// so a tree that failed to decrypt must not erase the one place that could say why.</summary>
internal static class AppLog
{
    /// <summary>
    /// A placeholder store with no directory, so a log call made before Start has a store to reach;
    /// Start replaces it.
    /// </summary>
    public static LogStore Store { get; private set; } = new(null, maxEntries: 5000, maxFiles: 7);

    public static bool Verbose { get; private set; }
    public static LogLevel LevelFilter { get; private set; } = LogLevel.Info;
    static string _settingsPath = "";

    /// <summary>Call once, before the first Add. Verbosity is read from the same
    /// user-settings file the theme uses, directly: the tree cannot be decrypted until
    /// the master password is known, and the log is created before that first prompt.</summary>
    public static void Start(AppPaths paths)
    {
        _settingsPath = paths.SettingsPath;
        var settings = AppSettings.Load(_settingsPath);
        Verbose = settings.VerboseLogging;
        LevelFilter = settings.LogLevelFilter;
        // Whatever went into the placeholder stays behind in it, which is why Start must come
        // before the first Add.
        Store = new LogStore(paths.LogsDirectory, maxEntries: 5000, maxFiles: 7);
        var info = ExportInfo();
        Store.Add(LogLevel.Info, LogSource.App,
            string.Format(Strings.LogStarted, info.AppVersion, info.OsVersion, info.Architecture));
    }

    /// <summary>Mirrors the theme's flow: the checkbox applies immediately, the value is
    /// persisted straight away, and the switch itself is logged.</summary>
    public static void SetVerbose(bool on)
    {
        // An unchanged value neither rewrites the settings file nor logs a switch.
        if (on == Verbose)
        {
            return;
        }
        // The file is reloaded rather than reusing the copy read in Start, so settings saved since
        // then are kept.
        Verbose = on;
        (AppSettings.Load(_settingsPath) with { VerboseLogging = on }).Save(_settingsPath);
        Store.Add(LogLevel.Info, LogSource.App,
            on ? Strings.LogVerboseOn : Strings.LogVerboseOff);
    }

    public static void SetLevelFilter(LogLevel level)
    {
        // Same no-op guard; unlike SetVerbose, a filter change is not logged.
        if (level == LevelFilter)
        {
            return;
        }
        LevelFilter = level;
        (AppSettings.Load(_settingsPath) with { LogLevelFilter = level }).Save(_settingsPath);
    }

    public static LogExportInfo ExportInfo() => new(
        AppInfo.Version,
        Environment.OSVersion.Version.ToString(),
        System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture
            .ToString().ToLowerInvariant());
}
