/*
 * Keeps the process alive after its windows close, starts the tray icon service, then shows the
 * tray-registered instance selection window; the tray service is disposed on exit.
 */
using System.Windows;
using SoltaDor.Services;
using SoltaDor.Views;

namespace SoltaDor;

public partial class App : System.Windows.Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // With OnExplicitShutdown, closing the last window does not end the process; it ends only
        // on an explicit shutdown.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        TrayIconService.Instance.Initialize();

        var window = new InstanceSelectionWindow();
        TrayIconService.Instance.RegisterWindow(window);
        window.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        TrayIconService.Instance.Dispose();

        base.OnExit(e);
    }
}
