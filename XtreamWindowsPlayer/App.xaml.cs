/*
 * Logs every unhandled exception the process reports to a crash log under local application data.
 * It covers exceptions on the UI dispatcher, on the AppDomain and from unobserved tasks. The
 * constructor attaches all three handlers, so they cover everything after startup. Only the
 * dispatcher handler keeps the app running and warns the user.
 */
using System.IO;
using System.Windows;

namespace XtreamWindowsPlayer;

/// <summary>
/// Logique d'interaction pour App.xaml
/// </summary>
public partial class App : Application
{
    public App()
    {
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
    }
    /// <summary>
    /// Setting Handled lets the WPF message loop continue instead of shutting the app down.
    /// </summary>
    private void OnDispatcherUnhandledException(object? sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        WriteCrashLog("WPF", e.Exception);
        e.Handled = true;
        MessageBox.Show("Une erreur de lecture a été interceptée. Le détail a été enregistré dans les journaux DORBETEC.", "DORBETEC", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private void OnUnhandledException(object? sender, UnhandledExceptionEventArgs e)
    {
        // ExceptionObject is not always an Exception, so anything else is wrapped in a new
        // Exception carrying its ToString text.
        WriteCrashLog("AppDomain", e.ExceptionObject as Exception ?? new Exception(e.ExceptionObject?.ToString()));
    }

    private void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        WriteCrashLog("Task", e.Exception);
        e.SetObserved();
    }

    /// <summary>
    /// Appends a timestamped block with the source tag and the full exception text; any I/O failure
    /// is swallowed so logging cannot raise a second exception inside a handler.
    /// </summary>
    private static void WriteCrashLog(string source, Exception error)
    {
        try
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DORBETEC", "logs");
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, "dorbetec-errors.log"),
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {source}{Environment.NewLine}{error}{Environment.NewLine}{Environment.NewLine}");
        }
        catch { }
    }
}
