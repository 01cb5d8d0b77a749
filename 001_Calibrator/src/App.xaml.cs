/*
 * Creates one DeviceManager at startup and disposes it on exit, and exposes it to the rest of the
 * program through CurrentApp. Unhandled exceptions on the UI dispatcher are logged and their full
 * text is shown in an ErrorDialog queued at background priority.
 */
using System;
using System.Windows;
using Generators;
using Generators.Device;
using Generators.View;

namespace Calibrator
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App
    {
        public DeviceManager DeviceManager { get; private set; }

        public static App CurrentApp { get { return (App)Current; } }

        // ReSharper disable InconsistentNaming
        private void App_OnStartup(object sender, StartupEventArgs e)
        {
            DeviceManager = new DeviceManager();
        }

        private void App_OnExit(object sender, ExitEventArgs e)
        {
            // DeviceManager is only assigned in App_OnStartup, so this relies on startup having
            // run.
            DeviceManager.Dispose();
        }
        // ReSharper restore InconsistentNaming

        // ReSharper disable once InconsistentNaming
        public static void BackgroundInvoke(Action target)
        {
            System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, target);
        }

        private void App_OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            // Marking the exception handled keeps the application running instead of letting WPF
            // shut it down.
            e.Handled = true;
            ApplicationLog.Error("Unhandled exception", e.Exception);
            // The dialog is queued rather than shown here, so it opens after this handler has
            // returned.
            BackgroundInvoke(() =>
            {
                new ErrorDialog {Text = e.Exception.ToString()}.ShowDialog();
            });
        }
    }
}
