using System.Windows;
using Microsoft.Win32;
using MRemoteWin.Platform;

namespace MRemoteWin;

/// <summary>
/// The colour theme: light, dark, or following Windows' app mode. The palette is the dictionary
/// <c>Themes/Light.xaml</c> or <c>Themes/Dark.xaml</c> merged into the app's resources; switching
/// swaps it, so everything drawn through a <c>DynamicResource</c> brush repaints on the spot.
/// </summary>
internal static class Theme
{
    /// <summary>
    /// A full key path, as Registry.GetValue needs, with the hive included.
    /// </summary>
    private const string PersonalizeKey = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    private static string _settingsPath = "";
    private static ResourceDictionary? _palette;

    /// <summary>The theme chosen in the settings.</summary>
    public static ThemeChoice Choice { get; private set; }

    /// <summary>Applies the theme saved in <paramref name="settingsPath"/>, before the first window shows.</summary>
    public static void Initialize(string settingsPath)
    {
        _settingsPath = settingsPath;
        Choice = AppSettings.Load(settingsPath).Theme;
        // Windows' light/dark switch is a General preference change; followed only while chosen.
        SystemEvents.UserPreferenceChanged += (_, e) =>
        {
            if (e.Category == UserPreferenceCategory.General && Choice == ThemeChoice.System)
                Application.Current.Dispatcher.BeginInvoke(Apply);
        };
        // Applied here so the first window already opens with the right palette.
        Apply();
    }

    /// <summary>Switches to <paramref name="choice"/> now and saves it.</summary>
    public static void Set(ThemeChoice choice)
    {
        Choice = choice;
        // Re-read so other settings saved in the meantime are kept.
        (AppSettings.Load(_settingsPath) with { Theme = choice }).Save(_settingsPath);
        Apply();
    }

    private static void Apply()
    {
        // && binds tighter than ||, so System is dark only when Windows runs its apps dark.
        var dark = Choice == ThemeChoice.Dark || Choice == ThemeChoice.System && WindowsAppsDark();
        var palette = new ResourceDictionary
        {
            Source = new Uri($"pack://application:,,,/Themes/{(dark ? "Dark" : "Light")}.xaml"),
        };
        var merged = Application.Current.Resources.MergedDictionaries;
        // Replacing in place keeps the palette's position among the merged dictionaries, so any
        // added after it still win. The first call, or a palette that is no longer merged,
        // appends.
        var index = _palette is null ? -1 : merged.IndexOf(_palette);
        if (index >= 0) merged[index] = palette;
        else merged.Add(palette);
        _palette = palette;
    }

    // AppsUseLightTheme is 0 when Windows runs its apps dark; absent on systems without the switch.
    private static bool WindowsAppsDark() => Registry.GetValue(PersonalizeKey, "AppsUseLightTheme", 1) is 0;
}
