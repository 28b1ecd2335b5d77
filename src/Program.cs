/*
 * Entry point that prepares storage and the startup log, then either runs the updater and exits
 * with its code or starts the desktop UI. The UI path installs exception handlers that log and
 * report, schedules update cleanup, shows the splash modally until it closes itself, then runs the
 * main window's message loop. Any exception escaping startup is logged and shown in a message box.
 */
using MzansiCall.Services;
using MzansiCall.UI;

namespace MzansiCall;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        try
        {
            // The legacy data copy runs only while the data folder is absent, so it comes before
            // the first log line creates that folder.
            AppStorage.EnsureFolders();
            StartupLogger.Write("Application starting.");

            if (UpdateInstaller.IsApplyUpdateMode(args))
            {
                StartupLogger.Write("Running updater mode.");
                // Blocks on the async updater because Main is synchronous; its integer result
                // becomes the process exit code, and this mode never initializes the UI.
                Environment.ExitCode = UpdateInstaller
                    .ApplyUpdateAsync(args)
                    .GetAwaiter()
                    .GetResult();
                return;
            }

            // Must run before any form is created; the updater branch has already returned, so it
            // skips this.
            ApplicationConfiguration.Initialize();

            // Catches exceptions thrown on the UI thread during the message loop; the application
            // keeps running after the box is dismissed.
            Application.ThreadException += (_, eventArgs) =>
            {
                StartupLogger.WriteException("UI thread exception", eventArgs.Exception);
                MessageBox.Show(
                    "MzansiCall encountered an unexpected error." + Environment.NewLine + Environment.NewLine +
                    eventArgs.Exception.Message + Environment.NewLine + Environment.NewLine +
                    "Log:" + Environment.NewLine + StartupLogger.LogFilePath,
                    "MzansiCall",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            };

            // Only logs, so exceptions from other threads still end the process, and thrown
            // objects that are not Exception are ignored.
            AppDomain.CurrentDomain.UnhandledException += (_, eventArgs) =>
            {
                if (eventArgs.ExceptionObject is Exception exception)
                    StartupLogger.WriteException("Unhandled exception", exception);
            };

            UpdateInstaller.ScheduleCleanupIfRequested(args);

            StartupLogger.Write("Showing splash.");
            using (var splash = new SplashForm())
            {
                splash.ShowDialog();
            }

            StartupLogger.Write("Splash closed. Creating MainForm.");
            var main = new MainForm();

            StartupLogger.Write("Starting MainForm message loop.");
            Application.Run(main);

            StartupLogger.Write("Application exited normally.");
        }
        catch (Exception ex)
        {
            StartupLogger.WriteException("Fatal startup exception", ex);
            // The inner catch keeps a failure to show the error box from escaping Main after the
            // exception is already logged.
            try
            {
                MessageBox.Show(
                    "MzansiCall could not start." + Environment.NewLine + Environment.NewLine +
                    ex.Message + Environment.NewLine + Environment.NewLine +
                    "Log:" + Environment.NewLine + StartupLogger.LogFilePath,
                    "MzansiCall",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            catch { }
        }
    }
}
