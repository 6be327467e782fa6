using System.Windows;
using ImportMediaPro.Licensing;
using ImportMediaPro.Services;
using ImportMediaPro.Views;

namespace ImportMediaPro;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // One process per user: a second start hands its command line to the first and exits.
        if (!SingleInstance.IsFirst())
        {
            SingleInstance.SendToFirst(e.Args);
            Shutdown();
            return;
        }

        LicenseManager.Current.Load();
        if (LicenseManager.Current.IsFirstRun)
        {
            // The welcome window runs before the main window exists, so closing it must not end
            // the program.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            new WelcomeWindow(LicenseManager.Current).ShowDialog();
            ShutdownMode = ShutdownMode.OnMainWindowClose;
        }
        _ = LicenseManager.Current.RevalidateIfDueAsync();

        var main = new MainWindow(LaunchArgs.Parse(e.Args));
        MainWindow = main;
        main.Show();
        SingleInstance.Listen(args =>
            Dispatcher.BeginInvoke(() => main.HandleExternalLaunch(LaunchArgs.Parse(args))));
    }

    protected override void OnExit(ExitEventArgs e)
    {
        MtpService.DisconnectAll();
        base.OnExit(e);
    }
}
