using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using MRemoteWin.Core;
using MRemoteWin.Logging;
using MRemoteWin.Platform;
using MRemoteWin.Updates;

namespace MRemoteWin;

/// <summary>The application root — its resources live in <c>App.xaml</c>.</summary>
public partial class App : Application
{
    /// <summary>
    /// Where the user's data lives — real install, or the test store a developer-build test
    /// harness points at with <c>MRM_STORE_PATH</c>. Resolved once in <see cref="OnStartup"/>.
    /// </summary>
    internal static AppPaths Paths { get; private set; } = null!;

    /// <summary>
    /// The connection file named on the command line, if any — what a Windows file
    /// association passes when a file is double-clicked. Resolved in <see cref="OnStartup"/>,
    /// opened once the shell is up.
    /// </summary>
    internal static string? StartupFile { get; private set; }

    /// <summary>
    /// Order matters throughout: font, paths, legacy import, data folder, language, crash log,
    /// theme, log, then the main window. Each step relies only on the ones before it.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // FIRST: the UI font must be in place before anything draws. OverrideMetadata on the
        // element base classes sits below local and theme values while still inheriting down
        // the tree, so every element gets the app font without the XAML naming it.
        var (fontLoaded, fontPath) = UseAppFont();

        // The first command-line argument, if any, is a file to open.
        StartupFile = e.Args.FirstOrDefault();

        // The handlers below need the paths, so they are computed first rather than inside
        // MainWindow. A test store redirects them without touching the user's real data.
        string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        Paths = AppPaths.Create(appData, TestStorePath());

        // Carry the data of the earlier install forward before anything below reads the
        // store (language, theme, the log itself). The real install only: importing into a
        // test store would copy real secrets into a throwaway location.
        if (!Paths.IsTestStore)
        {
            LegacyImport.Run(Path.Combine(appData, "mRemoteWin"), Paths.DataDirectory);
        }
        // Everything below reads or writes inside the data folder, so it must exist first. The
        // call does nothing when the folder is already there.
        Directory.CreateDirectory(Paths.DataDirectory);
        // The language must be in place before the first window paints — and before the crash
        // handlers below are put in, so a fault between them reaches the user in the right tongue.
        Localization.Apply(AppSettings.Load(Paths.SettingsPath).Language);
        CrashLog.Install(this, Paths.CrashLogPath);
        Theme.Initialize(Paths.SettingsPath);
        AppLog.Start(Paths);
        // The font outcome is logged only now because the log starts after it. A missing font is a
        // warning, not a failure.
        AppLog.Store.Add(
            fontLoaded ? LogLevel.Info : LogLevel.Warning, LogSource.App,
            string.Format(fontLoaded ? Strings.FontLoaded : Strings.FontMissing, fontPath));

        var main = new MainWindow();
        MainWindow = main;
        main.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The log store is closed before the update step, which is why update errors go straight
        // to the crash log file instead.
        AppLog.Store.Dispose();

        // Before the language relaunch: a pending update's swap must run first, and while it
        // runs the relaunch stays away — the executable a relaunch would start may be replaced
        // later in the same exit.
        if (!VelopackFeed.ApplyPendingOnExit(error => CrashLog.Write(Paths.CrashLogPath, error)))
        {
            Localization.RelaunchIfRequested();
        }
        base.OnExit(e);
    }

    // ── Centralized font override ──────────────────────────────────────
    /// <summary>
    /// Applies the app font over every element at once — see the call site for why this must
    /// precede everything else. Returns whether Outfit could actually be opened, and where, for
    /// the log.
    ///
    /// Two sources, one after the other: the loose copies beside the exe, and the pack URI
    /// baked into the build, the fallback a full install or a bare run relies on.
    /// </summary>
    private static (bool Loaded, string Path) UseAppFont()
    {
        // This must run at most once, since OverrideMetadata throws when a type's metadata is
        // overridden a second time. Every path below calls it exactly once.
        static void Apply(FontFamily font)
        {
            TextElement.FontFamilyProperty.OverrideMetadata(typeof(TextElement),
                new FrameworkPropertyMetadata(font));
            TextBlock.FontFamilyProperty.OverrideMetadata(typeof(TextBlock),
                new FrameworkPropertyMetadata(font));
            Control.FontFamilyProperty.OverrideMetadata(typeof(System.Windows.Window),
                new FrameworkPropertyMetadata(font,
                    FrameworkPropertyMetadataOptions.Inherits));
            // This is for XAML that takes the font by resource key rather than by inheritance.
            Application.Current.Resources["AppFont"] = font;
            Application.Current.Resources["ContentControlThemeFontFamily"] = font;
        }

        string fontsFolder = Path.Combine(AppContext.BaseDirectory, "Fonts") + Path.DirectorySeparatorChar;
        var sources = new List<(string Path, FontFamily Family)>();
        if (File.Exists(Path.Combine(fontsFolder, "Outfit-Regular.ttf")))
        {
            // the trailing separator matters: without it the folder URI would be read as a
            // file name rather than the folder holding the font files.
            sources.Add((fontsFolder, new FontFamily(new Uri(fontsFolder), "./#Outfit")));
        }
        // Always added last, so the list is never empty and sources[^1] is always the pack font.
        sources.Add(("resource", new FontFamily(new Uri("pack://application:,,,/"), "./Assets/Fonts/#Outfit")));

        // Each candidate is TESTED by the thing that matters — a Typeface knows whether its
        // font opens, while an unresolvable FontFamily does not even promise it has any.
        var tried = new List<string>();
        foreach ((string path, FontFamily family) in sources)
        {
            if (Loads(family))
            {
                Apply(family);
                return (true, path);
            }
            tried.Add(path);
        }
        // When nothing opened, the pack family is applied anyway, so every element still shares
        // one family, and the result reports the failure.
        Apply(sources[^1].Family);
        // For the log: a failed loose copy and pack font gives "C:\App\Fonts\, resource".
        return (false, string.Join(", ", tried));
    }

    private static bool Loads(FontFamily family)
    {
        try
        {
            var face = new Typeface(family, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
            return face.TryGetGlyphTypeface(out _);
        }
        catch (Exception)
        {
            return false;   // corrupt or unreadable font — same as absent: say so in the log
        }
    }

    /// <summary>The development-build test store, if a manual/automated test is pointed at one.</summary>
    private static string? TestStorePath() =>
        Environment.GetEnvironmentVariable("MRM_STORE_PATH");
}
