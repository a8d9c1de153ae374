/*
 * Starts the WPF application: it creates a per-user log folder, writes a startup banner and hooks
 * the three global exception events, then opens the main window and starts an update check that is
 * not awaited. All logging goes through Log, which appends timestamped lines to one file and
 * swallows its own failures. The dispatcher handler reports an error and keeps the app open. The
 * AppDomain and task handlers only log. If building or showing the main window throws, Fatal shows
 * the error and the process exits with code -1.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using PrileRo.Services;

namespace PrileRo
{
    public partial class App : Application
    {
        /// <summary>
        /// Built again on every read from the current user's local application data folder, so
        /// nothing is cached.
        /// </summary>
        public static string LogDirectory
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "AirosTV",
                    "logs");
            }
        }

        public static string StartupLog
        {
            get
            {
                return Path.Combine(LogDirectory, "startup.log");
            }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // Created before the first banner line is written; Log also creates the folder on
            // every call.
            Directory.CreateDirectory(LogDirectory);
            Log("===== Tortavel's TV startup =====");
            Log("BaseDirectory: " + AppContext.BaseDirectory);
            Log("OS: " + Environment.OSVersion);
            Log(".NET: " + Environment.Version);

            // These handlers are attached before the window is built, so failures in the window
            // and its async work are logged from the start.
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

            base.OnStartup(e);

            try
            {
                var window = new MainWindow();
                MainWindow = window;
                window.Show();
                Log("MainWindow displayed.");
                // The returned task is discarded so the window stays responsive;
                // CheckForUpdatesAsync catches its own exceptions.
                _ = CheckForUpdatesAsync();
            }
            catch (Exception ex)
            {
                Fatal("Impossible d'ouvrir la fenêtre principale Tortavel's TV.", ex);
                Shutdown(-1);
            }
        }

        private async Task CheckForUpdatesAsync()
        {
            try
            {
                var update = new UpdateService();
                var info = await update.CheckAsync();
                // A null result ends the check without any prompt.
                if (info == null) return;
                var result = MessageBox.Show(
                    "Nouvelle version Tortavel's TV " + info.versionName + " disponible.\n\n" +
                    info.message + "\n\n" +
                    "Installer maintenant ?",
                    "Tortavel's TV - Mise à jour",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information);
                if (result != MessageBoxResult.Yes) return;
                // Shutdown runs only after this call completes; if the download or launch throws,
                // the catch logs it and the app keeps running.
                await update.DownloadAndLaunchAsync(info);
                Shutdown();
            }
            catch (Exception ex)
            {
                LogException("Update", ex);
            }
        }

        public static void Log(string message)
        {
            // Any IO failure is swallowed, so a logging error never replaces the exception being
            // reported.
            try
            {
                Directory.CreateDirectory(LogDirectory);
                // Each call opens, appends one line and closes the file; the stamp is local time
                // with milliseconds.
                File.AppendAllText(StartupLog, "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "] " + message + Environment.NewLine, Encoding.UTF8);
            }
            catch { }
        }

        public static void LogException(string where, Exception ex)
        {
            // Concatenation uses the exception's ToString, which includes type, message, stack
            // trace and inner exceptions.
            Log("ERROR " + where + ": " + ex);
        }

        private static void Fatal(string message, Exception ex)
        {
            LogException(message, ex);
            MessageBox.Show(message + "\n\n" + ex.Message + "\n\nJournal :\n" + StartupLog, "Tortavel's TV - Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            LogException("DispatcherUnhandledException", e.Exception);
            MessageBox.Show("Une erreur est survenue mais Tortavel's TV va rester ouvert.\n\n" + e.Exception.Message + "\n\nJournal : " + StartupLog, "Tortavel's TV", MessageBoxButton.OK, MessageBoxImage.Error);
            // Setting Handled keeps the dispatcher running, so WPF does not end the application.
            e.Handled = true;
        }

        private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject is typed as object and may not be an Exception, hence the fallback
            // that logs it as text; this handler only logs and cannot stop the process from
            // ending.
            var ex = e.ExceptionObject as Exception;
            if (ex != null) LogException("AppDomain.UnhandledException", ex);
            else Log("AppDomain.UnhandledException: " + e.ExceptionObject);
        }

        private void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            LogException("TaskScheduler.UnobservedTaskException", e.Exception);
            // Marking it observed stops the runtime from escalating the fault when the task is
            // finalized.
            e.SetObserved();
        }
    }
}
