using System;
using System.Globalization;
using MRemoteWin.Platform;

namespace MRemoteWin.ViewModels;

/// <summary>How mRemote looks and reads and what it remembers - what the settings tabs bind.</summary>
public sealed record SettingsOptions(
    LanguageChoice Language,
    LanguageChoice LanguageAtLaunch,
    Action<LanguageChoice> SaveLanguage,
    ThemeChoice Theme,
    Action<ThemeChoice> SetTheme,
    Action Restart,
    CultureInfo WindowsUi = null,
    bool Stretched = false,
    bool StretchedAtLaunch = false,
    Action<bool> SaveStretched = null);

/// <summary>The settings tabs the menu's Preferences opens beside the tabs of the open connections.</summary>
public sealed class SettingsViewModel : ObservableObject
{
    private readonly SettingsOptions _options;
    private readonly LogsViewModel _logs;

    private LanguageChoice _language;
    private ThemeChoice _theme;
    private bool _stretched;

    /// <summary>Over the preferences that exist.</summary>
    public SettingsViewModel(SettingsOptions options, LogsViewModel logs)
    {
        _options = options;
        _logs = logs;
        _language = options.Language;
        _theme = options.Theme;
        _stretched = options.Stretched;
        // No canExecute is given, so the restart button is always enabled.
        RestartCommand = new RelayCommand(options.Restart);
    }

    /// <summary>The chosen interface language.</summary>
    public LanguageChoice Language
    {
        get => _language;
        // Set returns false for an unchanged value, so re-picking the same language neither saves
        // nor re-announces RestartNeeded.
        set { if (!Set(ref _language, value)) return; _options.SaveLanguage(value); OnPropertyChanged(nameof(RestartNeeded)); }
    }

    /// <summary>Whether the interface's language or the stretch setting differs from the one it launched with - so whether the change needs a restart.</summary>
    public bool RestartNeeded =>
        Resolve(Language) != Resolve(_options.LanguageAtLaunch) ||
        Stretched != _options.StretchedAtLaunch;

    /// <summary>
    /// Choices are compared by resolved culture name, so two choices that resolve to the same
    /// culture need no restart. Without WindowsUi they resolve against the invariant culture.
    /// </summary>
    private string Resolve(LanguageChoice choice) =>
        Localization.Resolve(choice, _options.WindowsUi ?? CultureInfo.InvariantCulture).Name;

    /// <summary>The colour theme - switched on the spot, nothing rebuilt.</summary>
    public ThemeChoice Theme
    {
        get => _theme;
        // The theme does not feed RestartNeeded, so no restart notice follows.
        set { if (Set(ref _theme, value)) _options.SetTheme(value); }
    }

    /// <summary>Stretched or window mode.</summary>
    public bool Stretched
    {
        get => _stretched;
        set
        {
            if (!Set(ref _stretched, value)) return;
            // With no SaveStretched the change is kept only for this run, yet RestartNeeded still
            // updates.
            _options.SaveStretched?.Invoke(value);
            OnPropertyChanged(nameof(RestartNeeded));
        }
    }

    /// <summary>Whether more lines go in the log - set at once.</summary>
    public bool Verbose
    {
        get => _logs.Verbose;
        set { if (_logs.Verbose == value) return; _logs.Verbose = value; OnPropertyChanged(); }
    }

    /// <summary>Quits and starts again, for a setting that needs it.</summary>
    public RelayCommand RestartCommand { get; }
}
