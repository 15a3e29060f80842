/*
 * At startup, three global exception sources write to one shared crash log under LocalAppData: the
 * UI dispatcher, the AppDomain and unobserved tasks. Only dispatcher exceptions are shown to the
 * user and marked handled so the app keeps running.
 */
using System.Windows;
using System.Windows.Threading;

namespace CalvaVan;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        PanelChrome.Register();
        DispatcherUnhandledException += App_DispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            // ExceptionObject is typed as object, so thrown values that are not Exception
            // instances are not logged.
            if (args.ExceptionObject is Exception ex)
            {
                WriteCrashLog("AppDomain unhandled exception", ex);
            }
        };
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            WriteCrashLog("Unobserved task exception", args.Exception);
            // Marking the exception observed stops it from being escalated after it is logged.
            args.SetObserved();
        };
    }

    private static void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        WriteCrashLog("Dispatcher unhandled exception", e.Exception);
        MessageBox.Show(
            $"ZalriMex Desktop hit an error:\n\n{e.Exception.Message}\n\nA crash log was written to LocalAppData.",
            "ZalriMex Desktop",
            MessageBoxButton.OK,
            MessageBoxImage.Error);
        // Setting Handled keeps the dispatcher exception from terminating the application after
        // the message box closes.
        e.Handled = true;
    }

    private static void WriteCrashLog(string title, Exception exception)
    {
        // The empty catch keeps a failing log write from throwing inside an exception handler.
        try
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalvaVan");
            Directory.CreateDirectory(folder);
            var logPath = Path.Combine(folder, "crash.log");
            // Each entry is appended with a universal sortable timestamp and followed by a blank
            // line to separate entries.
            File.AppendAllText(logPath, $"[{DateTimeOffset.Now:u}] {title}{Environment.NewLine}{exception}{Environment.NewLine}{Environment.NewLine}");
        }
        catch
        {
        }
    }
}
