using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace MRemoteWin;

/// <summary>
/// The launch-time language, decided BEFORE the first window draws; a changed setting takes
/// effect on relaunch.
/// </summary>
internal static class Localization
{
    private static readonly CultureInfo Turkish = new("tr-TR");
    private static readonly CultureInfo English = new("en-US");

    /// <summary>The setting as it was when the app STARTED — a mismatch offers a relaunch.</summary>
    public static LanguageChoice AtLaunch { get; private set; }

    /// <summary>
    /// Windows' OWN culture, captured before <see cref="Apply"/> replaces it.
    /// </summary>
    public static CultureInfo WindowsUi { get; private set; } = CultureInfo.CurrentUICulture;

    public static void Apply(LanguageChoice choice)
    {
        // Correct only on the first call. A second Apply would record the culture the first one
        // set, not Windows' own.
        WindowsUi = CultureInfo.CurrentUICulture;
        AtLaunch = choice;
        // Anything but a named language follows Windows.
        var culture = Resolve(choice, System.Globalization.CultureInfo.CurrentUICulture);
        CultureInfo.CurrentUICulture = culture;
        // The default is set too, so threads started later also use the chosen culture.
        CultureInfo.DefaultThreadCurrentUICulture = culture;
    }

    /// <summary>Decides the culture from the named choice, or — for any other value — from the OS.</summary>
    public static CultureInfo Resolve(LanguageChoice choice, CultureInfo windowsUi) => choice switch
    {
        LanguageChoice.Turkish => Turkish,
        LanguageChoice.English => English,
        _ => windowsUi.TwoLetterISOLanguageName == "tr" ? Turkish : English,
    };

    public static bool RelaunchOnExit { get; set; }

    public static void RelaunchIfRequested()
    {
        if (RelaunchOnExit && Environment.ProcessPath is { } processPath)
        {
            // Element 0 is the entry path, such as the app's .dll under dotnet. No other argument
            // is passed, so a startup file is not reopened.
            Process.Start(RelaunchStart(processPath, Environment.GetCommandLineArgs()[0]));
        }
    }

    /// <summary>
    /// Re-executes the running process. When that file is <c>dotnet(.exe)</c> — a framework-
    /// dependent run through the host — the host is only a launcher: the entry has to be
    /// handed over as an argument, or the host would start without anything to run.
    /// </summary>
    public static ProcessStartInfo RelaunchStart(string processPath, string entryPath)
    {
        var startInfo = new ProcessStartInfo(processPath) { UseShellExecute = false };
        // dotnet.exe matches and gets the entry as its argument. MRemoteWin.exe does not match and
        // is started with no arguments.
        if (Path.GetFileNameWithoutExtension(processPath)
            .Equals("dotnet", StringComparison.OrdinalIgnoreCase))
        {
            startInfo.ArgumentList.Add(entryPath);
        }
        return startInfo;
    }
}
