/*
 * Installs a handler for exceptions that reach the WPF dispatcher. It appends the exception to
 * crash.log under the local application-data folder, shows the exception message in an error box,
 * and marks the exception handled so the app keeps running.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace GuitarVideoBuilder;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DispatcherUnhandledException += (_, args) =>
        {
            // Logging failures are swallowed so that the message box still appears.
            try
            {
                var logDir = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "GuitarVideoBuilder");
                var logPath = System.IO.Path.Combine(logDir, "crash.log");
                System.IO.Directory.CreateDirectory(logDir);
                System.IO.File.AppendAllText(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {args.Exception}\n\n");
            }
            catch { }
            MessageBox.Show(
                "An unexpected error occurred:\n\n" + args.Exception.Message +
                "\n\nDetails have been saved to crash.log.",
                "Guitar Video Builder - Error", MessageBoxButton.OK, MessageBoxImage.Error);
            // Without this, WPF ends the process once the handler returns.
            args.Handled = true;
        };
    }
}
