/*
 * Installs a dispatcher handler that shows any unhandled UI-thread exception in a message box and
 * marks it handled so the app keeps running, then opens the login window as the main window.
 */
using System.Windows;
using SmartClassroom.Display.Services;

namespace SmartClassroom.Display;

public partial class App : Application
{
    private readonly SettingsService _settingsService = new();

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DispatcherUnhandledException += (_, args) =>
        {
            MessageBox.Show("程序遇到异常：" + args.Exception.Message, "智慧课堂大屏端", MessageBoxButton.OK, MessageBoxImage.Error);
            args.Handled = true;
        };
        var login = new LoginWindow(_settingsService);
        MainWindow = login;
        login.Show();
    }
}
