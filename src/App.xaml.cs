/*
 * Routes every unhandled exception, whether raised on the UI dispatcher or on any other thread of
 * the process, into LogAndShow, which appends it to a log file beside the executable and shows its
 * message in a dialog.
 */
using System;
using System.Windows;

namespace RexMovizWin
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            // ضبط خطاهای کلی تا فقط کل برنامه بسته نشود و خطا قابل دیدن باشد
            DispatcherUnhandledException += (s, ev) =>
            {
                LogAndShow(ev.Exception);
                // Marking the dispatcher exception handled keeps WPF from shutting the application
                // down after the dialog closes.
                ev.Handled = true;
            };
            AppDomain.CurrentDomain.UnhandledException += (s, ev) =>
            {
                // ExceptionObject need not be an Exception, in which case the cast yields null and
                // LogAndShow returns without doing anything.
                LogAndShow(ev.ExceptionObject as Exception);
            };
            base.OnStartup(e);
        }

        private void LogAndShow(Exception? ex)
        {
            if (ex == null) return;
            // Logging and the dialog are guarded separately, so a failed file write still lets the
            // message box appear.
            try
            {
                var path = System.IO.Path.Combine(AppContext.BaseDirectory, "error.log");
                System.IO.File.AppendAllText(path, $"{DateTime.Now}\r\n{ex}\r\n\r\n");
            }
            catch { }
            try
            {
                MessageBox.Show(ex.Message + "\r\n\r\n(جزئیات کامل در فایل error.log کنار برنامه ذخیره شد)",
                    "RexMoviz - خطا", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch { }
        }
    }
}
