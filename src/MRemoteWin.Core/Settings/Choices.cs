namespace MRemoteWin;

/// <summary>The theme setting: follow Windows, or always light or dark.</summary>
public enum ThemeChoice { System, Light, Dark }

/// <summary>The language setting: follow Windows, or a named language.</summary>
public enum LanguageChoice { System, Turkish, English }
