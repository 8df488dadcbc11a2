namespace MRemoteWin.ViewModels;

/// <summary>The tabs of the properties panel; a folder shows only <see cref="General"/>.</summary>
public enum PropertiesTab { General, Rdp, Ssh }
