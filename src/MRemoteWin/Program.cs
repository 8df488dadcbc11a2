/*
 * Starts the desktop app: Velopack handles its install and update hooks first, then the DPI mode
 * from saved settings is applied, then the App is built and run.
 */
using Velopack;
using System;
using System.Runtime.InteropServices;
using MRemoteWin.Core;
using MRemoteWin.Platform;

namespace MRemoteWin;

public static class Program
{
    /// <summary>
    /// SHCNE_ASSOCCHANGED, sent with zero flags and no items to make the shell refresh file
    /// associations and icons.
    /// </summary>
    private const int ShcneAssocChanged = 0x08000000;

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(
        int eventId,
        uint flags,
        nint item1,
        nint item2);

    [STAThread]
    public static void Main()
    {
        VelopackApp.Build()
            .OnAfterUpdateFastCallback(_ => RefreshShellIcons())
            .Run();

        // Applied before App exists, so the scaling choice is in place for its first window.
        DpiMode.Apply(StartupSettings().StretchedScaling);

        var app = new App();
        app.InitializeComponent();
        app.Run();
    }

    private static AppSettings StartupSettings()
    {
        // MRM_STORE_PATH is null when unset.
        var paths = AppPaths.Create(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            Environment.GetEnvironmentVariable("MRM_STORE_PATH"));
        return AppSettings.Load(paths.SettingsPath);
    }

    private static void RefreshShellIcons() =>
        SHChangeNotify(ShcneAssocChanged, 0, IntPtr.Zero, IntPtr.Zero);
}
