using System.IO;
using System.Windows;
using System.Windows.Threading;
using MRemoteWin.Core;

namespace MRemoteWin.Platform;

/// <summary>Last-resort error handling: nothing is swallowed in silence, every unhandled
/// failure leaves an entry in the local crash log.</summary>
internal static class CrashLog
{
    /// <summary>Hooks the dispatcher, the app domain and unobserved tasks. A dispatcher
    /// failure is also shown to the user and then marked handled.</summary>
    public static void Install(Application app, string path)
    {
        app.DispatcherUnhandledException += (_, e) =>
        {
            Write(path, e.Exception);
            MessageBox.Show(Strings.UnexpectedError, Strings.AppTitle,
                MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking it handled keeps the application running after the message box; otherwise
            // the dispatcher exception would end the process.
            e.Handled = true;
        };
        // This handler cannot prevent termination. A non-Exception object becomes null here and is
        // logged with empty error text.
        AppDomain.CurrentDomain.UnhandledException +=
            (_, e) => Write(path, e.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Write(path, e.Exception);
            // Marked observed once logged, so each unobserved exception is recorded only here.
            e.SetObserved();
        };
    }

    /// <summary>Best-effort by necessity: a crash log that cannot be written must not
    /// replace the original exception with a second one.</summary>
    public static void Write(string path, Exception? error)
    {
        try
        {
            // Appends, so successive crashes accumulate in one file.
            File.AppendAllText(path,
                $"{DateTime.Now:O} {AppInfo.Name} {AppInfo.Version}\n{error}\n\n");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Nowhere left to write
        }
    }
}
