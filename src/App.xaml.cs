/*
 * Installs crash handlers at startup for UI-thread, AppDomain and unobserved task exceptions, each
 * of which writes a crash log through a helper that never throws. Only UI-thread exceptions show
 * an error box with the log location and then shut the app down with exit code 1, and a flag makes
 * that happen once.
 */
using System;
using System.Threading.Tasks;
using System.Windows;

namespace CPanCleaner
{
    public partial class App : Application
    {
        /// <summary>
        /// Set by the first reported UI-thread crash, so later ones raised during the message box
        /// or shutdown neither open a second dialog nor call Shutdown again.
        /// </summary>
        private bool _isShuttingDownAfterCrash;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            DispatcherUnhandledException += HandleDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += HandleUnhandledException;
            TaskScheduler.UnobservedTaskException += HandleUnobservedTaskException;
        }

        private void HandleDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            // Marking it handled keeps WPF from ending the process by itself, and the orderly
            // shutdown below takes over.
            e.Handled = true;
            ReportAndShutdown(e.Exception, "WPF Dispatcher");
        }

        private void HandleUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (e.ExceptionObject is Exception exception)
            {
                TryWriteCrashLog(exception, "AppDomain");
            }
        }

        private void HandleUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
        {
            TryWriteCrashLog(e.Exception, "TaskScheduler");
            e.SetObserved();
        }

        private void ReportAndShutdown(Exception exception, string source)
        {
            if (_isShuttingDownAfterCrash)
            {
                return;
            }

            _isShuttingDownAfterCrash = true;
            var logPath = TryWriteCrashLog(exception, source);
            MessageBox.Show(
                "程序遇到异常，已写入崩溃日志。\n\n日志位置：" + logPath,
                "麻瓜C盘清理",
                MessageBoxButton.OK,
                MessageBoxImage.Error);

            Shutdown(1);
        }

        private static string TryWriteCrashLog(Exception exception, string source)
        {
            try
            {
                return Services.CrashReportService.Write(exception, source);
            }
            catch
            {
                // Any failure while logging returns this fallback text, which then appears in the
                // message box where the log path would be.
                return "写入失败";
            }
        }
    }
}
