using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using NvrViewer.Resources;
using NvrViewer.Services;

namespace NvrViewer
{
    /// <summary>Punto de entrada de la aplicación WPF.</summary>
    public partial class App : Application
    {
        public App()
        {
            // The saved language is applied in the constructor, before any window or resource
            // string is loaded. An empty setting or an invalid culture name keeps the default
            // culture, and an invalid name is also logged.
            ApplySavedLanguage();
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += OnAppDomainUnhandledException;
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // Segunda copia: avisar a la que ya está abierta y salir.
            if (!SingleInstance.TryAcquire())
            {
                // Shutdown is requested before base.OnStartup, so this copy never raises the
                // Startup event, and it returns before MainWindow is created, so it shows no window.
                SingleInstance.SignalExisting();
                Shutdown();
                return;
            }
            base.OnStartup(e);
            new MainWindow().Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            SingleInstance.Release();
            base.OnExit(e);
        }

        private static void ApplySavedLanguage()
        {
            string? lang = AppSettings.LoadLanguage();
            if (string.IsNullOrEmpty(lang)) return;
            try { Strings.Culture = CultureInfo.GetCultureInfo(lang); }
            catch (Exception ex) { Log.Error("ApplySavedLanguage", ex); }
        }

        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            Log.Error("DispatcherUnhandledException", e.Exception);
            // MainWindow may be null or hidden here; AppDialog then centers the dialog on screen.
            AppDialog.Warn(Current.MainWindow, string.Format(Strings.Error_Unhandled, e.Exception.Message));
            // Evita que un error puntual (p.ej. un handler de render) tumbe toda la app.
            e.Handled = true;
        }

        private static void OnAppDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject is not always an Exception, so anything else is logged as text. This
            // handler only logs and cannot keep the process alive.
            if (e.ExceptionObject is Exception ex) Log.Error("AppDomain", ex);
            else Log.Write($"AppDomain: {e.ExceptionObject}");
        }

        private static void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
        {
            Log.Error("Task", e.Exception);
            // Marking the exception observed keeps it from being escalated further once it has
            // been logged.
            e.SetObserved();
        }
    }
}
