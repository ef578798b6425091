/*
 * Collects an account, password and server address, checks them locally, and signs in through
 * ApiClient. On success the trimmed server address is saved, a MainWindow takes over the signed-in
 * client and becomes the application's main window, and this window closes. Known failures are
 * shown inline and the form stays usable for another attempt.
 */
using System.Windows;
using SmartClassroom.Display.Services;

namespace SmartClassroom.Display;

public partial class LoginWindow : Window
{
    private readonly SettingsService _settingsService;
    private readonly AppSettings _settings;

    public LoginWindow(SettingsService settingsService)
    {
        InitializeComponent();
        _settingsService = settingsService;
        _settings = settingsService.Load();
        ServerUrlTextBox.Text = _settings.ServerUrl;
        AccountTextBox.Focus();
    }

    private async void LoginButton_OnClick(object sender, RoutedEventArgs e)
    {
        await LoginAsync();
    }

    private async void PasswordInput_OnKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // The disabled button marks a pending login, and Enter waits for it like a click does.
        if (e.Key == System.Windows.Input.Key.Enter && LoginButton.IsEnabled)
        {
            await LoginAsync();
        }
    }

    private async Task LoginAsync()
    {
        ErrorText.Visibility = Visibility.Collapsed;
        var account = AccountTextBox.Text.Trim();
        var password = PasswordInput.Password;
        var serverUrl = ServerUrlTextBox.Text.Trim();
        if (account.Length == 0 || password.Length == 0)
        {
            ShowError("请输入登录账号和密码。");
            return;
        }
        // Only absolute HTTPS addresses pass, so an http address or relative text is rejected
        // before any request is made.
        if (!Uri.TryCreate(serverUrl, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
        {
            ShowError("服务器地址必须是有效的 HTTPS 地址。");
            return;
        }
        LoginButton.IsEnabled = false;
        LoginButton.Content = "正在登录…";
        ApiClient? apiClient = null;
        try
        {
            apiClient = new ApiClient(serverUrl);
            var response = await apiClient.LoginAsync(account, password);
            // A trailing slash is removed only in the saved copy; the client above was built from
            // the untrimmed text.
            _settings.ServerUrl = serverUrl.TrimEnd('/');
            _settingsService.Save(_settings);
            var main = new MainWindow(apiClient, response.User, _settingsService, _settings);
            // Ownership of the client passes to MainWindow here, so clearing the local stops the
            // finally block from disposing it; on any failure the client is still set and gets
            // disposed.
            apiClient = null;
            Application.Current.MainWindow = main;
            main.Show();
            Close();
        }
        catch (ApiException ex)
        {
            ShowError(ex.Message);
        }
        catch (HttpRequestException)
        {
            ShowError("无法连接服务器，请检查网络连接。");
        }
        catch (TaskCanceledException)
        {
            ShowError("连接服务器超时，请稍后重试。");
        }
        finally
        {
            apiClient?.Dispose();
            // Runs on every path, so the button and its label are restored even after a failure.
            LoginButton.IsEnabled = true;
            LoginButton.Content = "登录";
        }
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }
}
