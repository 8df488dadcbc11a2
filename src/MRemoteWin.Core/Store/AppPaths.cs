using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace MRemoteWin.Core;

/// <summary>Where the program keeps its files: the <c>mRemoteFG</c> folder under the roaming
/// data folder, or a test store named by <c>MRM_STORE_PATH</c>.</summary>
public sealed class AppPaths
{
    private AppPaths(string dataDirectory, bool isTestStore)
    {
        DataDirectory = dataDirectory;
        IsTestStore = isTestStore;
    }

    /// <summary>The paths under <paramref name="appData"/>, or under <paramref name="testStorePath"/> when one is given.</summary>
    public static AppPaths Create(string appData, string? testStorePath) =>
        string.IsNullOrWhiteSpace(testStorePath)
            ? new(Path.Combine(appData, "mRemoteFG"), false)
            : new(Path.GetFullPath(testStorePath), true);

    public string DataDirectory { get; }
    /// <summary>A throwaway store: no remembered key, no trust file, no update check.</summary>
    public bool IsTestStore { get; }

    /// <summary>The connection file used until another is opened.</summary>
    public string ConnectionsPath => In("connections" + ConnectionFileType.Extension);
    public string VaultPath => In("vault.bin");
    public string VaultKeyPath => In("vault.key");
    public string SettingsPath => In("settings.json");
    public string WindowPath => In("window.json");
    public string CrashLogPath => In("crash.log");
    public string TrustPath => In("trust.json");
    public string ExternalToolsPath => In("external-tools.json");
    public string ExternalAppApprovalsPath => In("external-app-approvals.json");
    public string LogsDirectory => In("logs");
    public string BackupsDirectory => In("backups");

    private string In(string name) => Path.Combine(DataDirectory, name);
}

/// <summary>The program's name and version, as logs and reports show them.</summary>
public static class AppInfo
{
    public const string Name = "mRemoteFG";

    /// <summary>The running program's version, without build metadata.</summary>
    public static string Version { get; } =
        ((Assembly.GetEntryAssembly() ?? typeof(AppInfo).Assembly)
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "0.0.0")
        .Split('+')[0];
}

/// <summary>Connection files: plain JSON holding the tree, never a secret.</summary>
public static class ConnectionFileType
{
    public const string Extension = ".json";

    /// <summary>The file name a save dialog suggests: the base name with the current file's extension, or the default one.</summary>
    public static string SaveAsName(string baseName, string? currentPath = null)
    {
        // A missing current path gives no extension, so the default one is used.
        var extension = Path.GetExtension(currentPath);
        var invalid = Path.GetInvalidFileNameChars();
        // Characters not allowed in file names become underscores: Lab: 2 with x.bak gives Lab_
        // 2.bak; an all-blank name becomes connections.
        var name = new string(baseName.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
        return (name.Length > 0 ? name : "connections") + (string.IsNullOrEmpty(extension) ? Extension : extension);
    }
}

/// <summary>Carries the data folder of the earlier <c>mRemoteWin</c> install into the new one.</summary>
public static class LegacyImport
{
    /// <summary>Copies <paramref name="legacyDirectory"/> to <paramref name="dataDirectory"/> when the new
    /// folder does not exist yet, so it happens once. The copy is made beside it and moved in whole.
    /// Returns whether anything was carried over.</summary>
    public static bool Run(string legacyDirectory, string dataDirectory)
    {
        // An existing data folder means the import already ran or is not wanted, so it never runs
        // twice.
        if (!Directory.Exists(legacyDirectory) || Directory.Exists(dataDirectory)) return false;
        var staging = dataDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + ".import";
        // A staging folder left by an interrupted copy is discarded and rebuilt.
        if (Directory.Exists(staging)) Directory.Delete(staging, true);
        Copy(legacyDirectory, staging);
        // The move makes the data folder appear only complete; a failed copy leaves none, so the
        // next start tries again.
        Directory.Move(staging, dataDirectory);
        return true;
    }

    private static void Copy(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
        foreach (var dir in Directory.GetDirectories(from)) Copy(dir, Path.Combine(to, Path.GetFileName(dir)));
    }
}
