/*
 * Builds and starts an AppHost when the WPF application starts, and disposes it on exit. Errors
 * from the UI dispatcher, other threads and unobserved tasks go to the host's logger. Every
 * handler checks that the host exists, because errors can occur before it is created. If startup
 * fails, an error box is shown and the app exits with code 1.
 */
using System.Windows;
using TelriDex.MetaKit.App.Services;
using TelriDex.MetaKit.App.Views;
using Microsoft.Extensions.Logging;

namespace TelriDex.MetaKit.App;

public sealed class App : System.Windows.Application
{
    private readonly StartupOptions _options;
    private readonly SingleInstance _instance;
    private AppHost? _host;

    public App(StartupOptions options, SingleInstance instance)
    {
        _options = options;
        _instance = instance;
        // The process keeps running after the last window closes and ends only when Shutdown is
        // called.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            _host?.Log.LogCritical(args.ExceptionObject as System.Exception, "Lỗi nghiêm trọng không được xử lý");
        };
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            _host?.Log.LogWarning(args.Exception, "Task lỗi không được theo dõi");
            // Marking it observed stops the runtime from escalating the exception later.
            args.SetObserved();
        };
        SessionEnding += (_, _) => _host?.ShutdownForSessionEnd();

        try
        {
            _host = new AppHost(this, _options, _instance);
            _host.Start();
        }
        catch (System.Exception ex)
        {
            System.Windows.MessageBox.Show(
                $"TelriDex MetaKit không khởi động được:\n\n{ex.Message}",
                "TelriDex MetaKit",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            // If Start threw, _host is already assigned, so OnExit still disposes it.
            Shutdown(1);
        }
    }

    private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        _host?.Log.LogError(e.Exception, "Lỗi giao diện không được xử lý");
        e.Handled = true; // keep the application alive; logged for diagnosis
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _host?.Dispose();
        base.OnExit(e);
    }
}
