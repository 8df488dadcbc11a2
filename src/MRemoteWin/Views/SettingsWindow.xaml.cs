using System.Windows;

namespace MRemoteWin.Views;

/// <summary>
/// The settings page over a <see cref="ViewModels.SettingsViewModel"/>: language (with a relaunch
/// when it changes), theme, stretched scaling and verbose logging.
/// </summary>
public partial class SettingsWindow : AppWindow
{
    public SettingsWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Closing runs no code of its own; nothing here saves or reverts settings.
    /// </summary>
    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
