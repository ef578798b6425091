/*
 * Shows a teacher announcement as a topmost popup whose title, sender line, acknowledge button and
 * layout come from the announcement's fields. The constructor fills the controls and sizes the
 * window. On load the window is pushed to the front, a close timer starts and speech may begin. It
 * closes on the timer, on the close button, or once the acknowledge callback completes; a failed
 * acknowledgement leaves it open for another try.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using SmartClassroom.Display.Models;
using SmartClassroom.Display.Services;

namespace SmartClassroom.Display;

public partial class AlertWindow : Window
{
    private const uint SwpShowWindow = 0x0040;
    private static readonly IntPtr HwndTopmost = new(-1);
    private readonly AnnouncementDto _announcement;
    /// <summary>
    /// Supplied by the caller and given the announcement Id; the window closes only after the
    /// returned task completes without throwing.
    /// </summary>
    private readonly Func<long, Task> _acknowledge;
    private readonly System.Windows.Threading.DispatcherTimer _closeTimer;

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy, uint flags);

    public AlertWindow(AnnouncementDto announcement, SpeechService speechService, Func<long, Task> acknowledge)
    {
        InitializeComponent();
        _announcement = announcement;
        _acknowledge = acknowledge;
        TitleText.Text = announcement.Type == "call" ? "课堂叫号" : "班级广播";
        ContentText.Text = announcement.Content;
        SenderText.Text = string.IsNullOrWhiteSpace(announcement.Sender) ? "来自教师端" : announcement.Sender + "老师发送";
        AckButton.Visibility = announcement.RequiresFeedback ? Visibility.Visible : Visibility.Collapsed;
        ConfigureMode(announcement.DisplayMode);
        // Display time is clamped to 5–300 seconds, so a DurationSeconds of 2 shows the alert for
        // 5 s and 900 shows it for 300 s.
        _closeTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(Math.Clamp(announcement.DurationSeconds, 5, 300))
        };
        _closeTimer.Tick += (_, _) => { _closeTimer.Stop(); Close(); };
        // Foregrounding waits for Loaded because ForceForeground needs the native handle of the
        // shown window, and the countdown starts only once the alert is on screen.
        Loaded += (_, _) =>
        {
            ForceForeground();
            _closeTimer.Start();
            if (announcement.VoiceEnabled)
            {
                speechService.Speak(announcement.Content, announcement.RepeatCount);
            }
        };
        // Stops the timer when the window closes by another route, so it does not tick again
        // later.
        Closed += (_, _) => _closeTimer.Stop();
    }

    /// <summary>
    /// Any mode other than "fullscreen" or "banner" falls through to a fixed-size centred dialog.
    /// </summary>
    private void ConfigureMode(string mode)
    {
        var area = SystemParameters.WorkArea;
        if (mode == "fullscreen")
        {
            Left = area.Left;
            Top = area.Top;
            Width = area.Width;
            Height = area.Height;
            AlertBorder.CornerRadius = new CornerRadius(0);
            AlertBorder.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF2, 0xF7, 0xF9));
            ContentText.FontSize = 58;
        }
        else if (mode == "banner")
        {
            // The banner is inset 16 units on each side, so a 1920-wide work area gives a
            // 1888-wide strip at left 16.
            Left = area.Left + 16;
            Top = area.Top + 16;
            Width = area.Width - 32;
            Height = 150;
            AlertBorder.Padding = new Thickness(26, 18, 26, 18);
            ContentText.FontSize = 30;
            SenderText.Visibility = Visibility.Collapsed;
        }
        else
        {
            Width = 780;
            Height = 430;
            // Centres the 780×430 box; in a 1920×1040 work area Left is 570 and Top is 305.
            Left = area.Left + (area.Width - Width) / 2;
            Top = area.Top + (area.Height - Height) / 2;
        }
    }

    private void ForceForeground()
    {
        var handle = new WindowInteropHelper(this).Handle;
        // SetWindowPos takes physical pixels, while Left, Top, Width and Height are in
        // device-independent units, so they are scaled by the window's DPI first.
        var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this);
        // Places the window in the topmost band at its current bounds; the int casts truncate, so
        // Left 570 at 150% scale becomes 855 px.
        SetWindowPos(handle, HwndTopmost, (int)(Left * dpi.DpiScaleX), (int)(Top * dpi.DpiScaleY), (int)(Width * dpi.DpiScaleX), (int)(Height * dpi.DpiScaleY), SwpShowWindow);
        ShowWindow(handle, 9);
        SetForegroundWindow(handle);
        Activate();
    }

    private async void AckButton_OnClick(object sender, RoutedEventArgs e)
    {
        // The button stays disabled while the callback runs, so repeated clicks cannot start a
        // second acknowledgement; on failure the error is shown and the button is restored.
        AckButton.IsEnabled = false;
        AckButton.Content = "正在反馈…";
        try
        {
            await _acknowledge(_announcement.Id);
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "反馈失败", MessageBoxButton.OK, MessageBoxImage.Warning);
            AckButton.IsEnabled = true;
            AckButton.Content = "已收到";
        }
    }

    private void CloseButton_OnClick(object sender, RoutedEventArgs e) => Close();
}
