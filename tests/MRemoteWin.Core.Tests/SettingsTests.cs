/*
 * Checks that AppSettings keeps every field through a series of separate load-change-save rounds
 * on one JSON file. It also checks that enums are written by name and that a file that cannot be
 * parsed loads as defaults.
 */
using MRemoteWin.Platform;

namespace MRemoteWin.Core.Tests;

public class SettingsTests
{
    /// <summary>Each setting is saved the way its caller does (load, change one, save), so none undoes another.</summary>
    [Fact]
    public void EachChoiceSurvivesTheOthersSavesAndABrokenFileGivesDefaults()
    {
        var dir = Directory.CreateTempSubdirectory("mrm-settings-").FullName;
        try
        {
            var path = Path.Combine(dir, "settings.json");
            // A missing file loads as defaults, here the System theme.
            Assert.Equal(ThemeChoice.System, AppSettings.Load(path).Theme);
            // Each change starts from what is on disk. A save that dropped fields it did not
            // change would make the final load lose earlier choices.
            void Change(Func<AppSettings, AppSettings> change) => change(AppSettings.Load(path)).Save(path);
            Change(s => s with { Language = LanguageChoice.Turkish });
            Change(s => s with { Theme = ThemeChoice.Dark });
            Change(s => s with { StretchedScaling = true });
            Change(s => s with { VerboseLogging = true, LogLevelFilter = LogLevel.Warning });
            Change(s => s with { SkippedVersion = "2.1.0" });
            Change(s => s with { QuickConnectHistory = ["SSH bob@srv:2222"], QuickConnectProtocol = "SSH" });

            var saved = AppSettings.Load(path);
            Assert.Equal((LanguageChoice.Turkish, ThemeChoice.Dark, true, true, LogLevel.Warning, "2.1.0", "SSH"),
                (saved.Language, saved.Theme, saved.StretchedScaling, saved.VerboseLogging, saved.LogLevelFilter,
                    saved.SkippedVersion, saved.QuickConnectProtocol));
            Assert.Equal(["SSH bob@srv:2222"], saved.QuickConnectHistory!);
            Assert.Contains("\"Dark\"", File.ReadAllText(path)); // names, not numbers, so a reordered enum reads the same

            // Invalid JSON loads as defaults instead of throwing.
            File.WriteAllText(path, "{ broken");
            Assert.Equal(LanguageChoice.System, AppSettings.Load(path).Language);
        }
        finally { Directory.Delete(dir, true); }
    }
}
