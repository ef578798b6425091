/*
 * Runs the main display window. After load it fetches the user's classrooms, selects the first
 * one, and keeps that classroom's assignments and timetable in bound collections. Selection
 * changes, a 30-second timer and realtime pushes all feed one refresh routine, which flags guard.
 * Realtime announcements are queued, held back when scheduled for later, and shown one at a time
 * as modal alerts whose acknowledgement goes back through the API client. Closing or minimizing
 * hides the window to a tray icon, and only the exit path disposes the timer, icon and both
 * clients before shutting the application down.
 */
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Threading;
using System.Text.Json;
using Forms = System.Windows.Forms;
using SmartClassroom.Display.Models;
using SmartClassroom.Display.Services;

namespace SmartClassroom.Display;

public partial class MainWindow : Window
{
    private readonly ApiClient _apiClient;
    private readonly UserDto _user;
    private readonly SettingsService _settingsService;
    private readonly AppSettings _settings;
    private readonly NotifyIcon _trayIcon;
    private readonly DispatcherTimer _refreshTimer;
    /// <summary>
    /// Started from the refresh routine once a classroom detail arrives. Its events are handled by
    /// marshalling onto the Dispatcher.
    /// </summary>
    private readonly RealtimeClient _realtimeClient = new();
    private readonly SpeechService _speechService = new();
    /// <summary>
    /// Ids from the last applied refresh. A notifying refresh treats any id missing here as a new
    /// assignment to toast.
    /// </summary>
    private readonly HashSet<long> _knownAssignmentIds = new();
    /// <summary>
    /// Filled only inside Dispatcher callbacks and drained by ProcessAnnouncementQueue, so it is
    /// touched from one thread.
    /// </summary>
    private readonly Queue<AnnouncementDto> _announcementQueue = new();
    /// <summary>
    /// Used to parse the announcements array of realtime payloads, matching snake_case names
    /// without regard to case.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
    };
    /// <summary>
    /// Set only by ExitApplicationAsync, so the Closing handler lets the final Shutdown close the
    /// window instead of cancelling it.
    /// </summary>
    private bool _allowExit;
    /// <summary>
    /// Released in the finally block whether the refresh succeeded, failed or was discarded.
    /// </summary>
    private bool _loadingClassroom;
    /// <summary>
    /// Cleared when each refresh starts, so only a switch made during its request counts.
    /// </summary>
    private bool _classroomSwitchPending;
    /// <summary>
    /// Keeps a single alert loop running. Announcements enqueued while it runs are picked up by
    /// that loop's next dequeue.
    /// </summary>
    private bool _processingAlerts;
    /// <summary>
    /// Limits the tray balloon to once per window lifetime, however often the window is hidden.
    /// </summary>
    private bool _trayTipShown;
    private ClassroomDto? CurrentClassroom => ClassroomPicker.SelectedItem as ClassroomDto;
    /// <summary>
    /// Null until the first successful refresh. The realtime client is restarted only when a reply
    /// carries a different classroom id.
    /// </summary>
    private long? _realtimeClassroomId;

    /// <summary>
    /// Bound through DataContext. Refreshes clear and refill these instances rather than replacing
    /// them, so bindings stay attached.
    /// </summary>
    public ObservableCollection<AssignmentDto> Assignments { get; } = new();
    public ObservableCollection<ScheduleEntryDto> Schedule { get; } = new();
    public ObservableCollection<ScheduleEntryDto> TodaySchedule { get; } = new();

    /// <summary>
    /// Wires events and builds the tray icon and timer but starts nothing. Loading classrooms and
    /// starting the timer wait for Loaded.
    /// </summary>
    public MainWindow(ApiClient apiClient, UserDto user, SettingsService settingsService, AppSettings settings)
    {
        InitializeComponent();
        _apiClient = apiClient;
        _user = user;
        _settingsService = settingsService;
        _settings = settings;
        DataContext = this;
        UserNameText.Text = user.Name;
        CloseToTrayCheckBox.IsChecked = settings.CloseToTray;
        StartWithWindowsCheckBox.IsChecked = settings.StartWithWindows;
        StartMinimizedCheckBox.IsChecked = settings.StartMinimized;

        _realtimeClient.StatusChanged += RealtimeClient_OnStatusChanged;
        _realtimeClient.ClassroomUpdated += RealtimeClient_OnClassroomUpdated;
        _trayIcon = CreateTrayIcon();
        _refreshTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(30)
        };
        // Timer refreshes are quiet but toast new assignments. Errors are caught inside the
        // refresh, so a failed tick only updates the footer.
        _refreshTimer.Tick += async (_, _) => await RefreshCurrentClassroomAsync(notifyNewAssignments: true, quiet: true);
        Loaded += MainWindow_OnLoaded;
        ShowPanel("home");
    }

    private NotifyIcon CreateTrayIcon()
    {
        var menu = new Forms.ContextMenuStrip();
        // Tray menu and double-click handlers go through the WPF Dispatcher before touching the
        // window.
        menu.Items.Add("打开大屏面板", null, (_, _) => Dispatcher.Invoke(ShowFromTray));
        menu.Items.Add("完全退出", null, (_, _) => _ = Dispatcher.InvokeAsync(ExitApplicationAsync));
        var icon = new NotifyIcon
        {
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? string.Empty)
                   ?? System.Drawing.SystemIcons.Application,
            Text = "智慧课堂大屏端 · 实时接收中",
            Visible = true,
            ContextMenuStrip = menu
        };
        icon.DoubleClick += (_, _) => Dispatcher.Invoke(ShowFromTray);
        return icon;
    }

    /// <summary>
    /// The timer starts only after the classroom list has loaded. With start-minimized set, the
    /// window goes to the tray after that load.
    /// </summary>
    private async void MainWindow_OnLoaded(object sender, RoutedEventArgs e)
    {
        await LoadClassroomsAsync();
        _refreshTimer.Start();
        if (_settings.StartMinimized)
        {
            HideToTray(showTip: true);
        }
    }

    /// <summary>
    /// Setting SelectedIndex to 0 raises the picker's selection change, which performs the first
    /// refresh. That handler is async void, so this method returns before the refresh finishes.
    /// </summary>
    private async Task LoadClassroomsAsync()
    {
        FooterStatusText.Text = "正在读取授权班级…";
        try
        {
            var response = await _apiClient.GetClassroomsAsync();
            ClassroomPicker.ItemsSource = response.Data;
            // With no classrooms nothing is selected, so every refresh returns early and the
            // realtime client is never started.
            if (response.Data.Count == 0)
            {
                FooterStatusText.Text = "当前账号尚未分配班级";
                ConnectionSummaryText.Text = "暂无授权班级";
                return;
            }

            ClassroomPicker.SelectedIndex = 0;
        }
        catch (Exception ex)
        {
            FooterStatusText.Text = ex.Message;
            // The timer still starts after this, but with no selection its ticks do nothing.
            System.Windows.MessageBox.Show(ex.Message, "班级加载失败", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void ClassroomPicker_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (CurrentClassroom is null)
        {
            return;
        }

        // Clearing the ids and loading without notification means a newly chosen classroom's
        // existing assignments raise no toasts.
        _knownAssignmentIds.Clear();
        _classroomSwitchPending = true;
        await RefreshCurrentClassroomAsync(notifyNewAssignments: false, quiet: false);
    }

    private async Task RefreshCurrentClassroomAsync(bool notifyNewAssignments, bool quiet)
    {
        // Only one refresh runs at a time. A timer tick or realtime push that arrives while a
        // refresh is running returns at once and is not queued, so the next tick, 30 seconds
        // later, has to pick up the change. A classroom switch is kept pending and run when the
        // running refresh ends.
        if (_loadingClassroom || CurrentClassroom is null)
        {
            return;
        }

        _loadingClassroom = true;
        _classroomSwitchPending = false;
        try
        {
            if (!quiet)
            {
                FooterStatusText.Text = $"正在载入 {CurrentClassroom.Name}…";
            }

            var detail = await _apiClient.GetClassroomAsync(CurrentClassroom.Id);
            // A switch made during the request makes this reply stale, so none of it is shown.
            if (_classroomSwitchPending)
            {
                return;
            }

            // New items are computed before the known ids are replaced, and ordered oldest first
            // so toasts appear in creation order. For example, with known {1, 2} and a reply of
            // {1, 2, 3, 4}, assignments 3 and 4 are toasted.
            var newAssignments = notifyNewAssignments
                ? detail.Assignments.Where(item => !_knownAssignmentIds.Contains(item.Id)).OrderBy(item => item.CreatedAt).ToList()
                : new List<AssignmentDto>();

            Assignments.Clear();
            // Displayed newest first.
            foreach (var assignment in detail.Assignments.OrderByDescending(item => item.CreatedAt))
            {
                Assignments.Add(assignment);
            }

            // Replaced wholesale with the reply's ids, so ids the server no longer returns drop
            // out.
            _knownAssignmentIds.Clear();
            foreach (var assignment in detail.Assignments)
            {
                _knownAssignmentIds.Add(assignment.Id);
            }

            Schedule.Clear();
            // Sorted by weekday and then period. The today view filters this list and keeps that
            // order.
            foreach (var entry in detail.Schedule.OrderBy(item => item.Weekday).ThenBy(item => item.Period))
            {
                Schedule.Add(entry);
            }

            UpdateTodaySchedule();

            // Keeps the realtime subscription across timer refreshes of the same classroom and
            // restarts it on a switch.
            if (_realtimeClassroomId != detail.Data.Id)
            {
                _realtimeClient.Start(detail.Realtime);
                _realtimeClassroomId = detail.Data.Id;
            }

            FooterStatusText.Text = $"{detail.Data.Name} · 已同步 {DateTime.Now:HH:mm:ss}";
            // Toasts come only after the lists and footer are updated, so a View request finds the
            // new assignment already listed.
            foreach (var assignment in newAssignments)
            {
                ShowAssignmentToast(assignment);
            }
        }
        catch (Exception ex)
        {
            FooterStatusText.Text = $"同步失败：{ex.Message}";
        }
        finally
        {
            // The flag is cleared before the pending check so that the follow-up call is not
            // turned away by its own guard.
            _loadingClassroom = false;
            if (_classroomSwitchPending)
            {
                await RefreshCurrentClassroomAsync(notifyNewAssignments: false, quiet: false);
            }
        }
    }

    private void UpdateTodaySchedule()
    {
        // Maps the day to 1 for Monday through 7 for Sunday, the numbering the filter below
        // compares with Weekday. On a Sunday, for example, only entries with Weekday 7 are kept.
        var weekday = DateTime.Today.DayOfWeek switch
        {
            DayOfWeek.Monday => 1,
            DayOfWeek.Tuesday => 2,
            DayOfWeek.Wednesday => 3,
            DayOfWeek.Thursday => 4,
            DayOfWeek.Friday => 5,
            DayOfWeek.Saturday => 6,
            DayOfWeek.Sunday => 7,
            _ => 0,
        };

        TodaySchedule.Clear();
        foreach (var item in Schedule.Where(item => item.Weekday == weekday))
        {
            TodaySchedule.Add(item);
        }

        TodayCourseCountText.Text = $"{TodaySchedule.Count} 节";
        // Subjects are joined in period order.
        TodayCourseSummaryText.Text = TodaySchedule.Count == 0
            ? "暂无课程安排"
            : string.Join("、", TodaySchedule.Select(item => item.Subject));
    }

    private void RealtimeClient_OnStatusChanged(object? sender, string status)
    {
        // Posted to the Dispatcher so the controls and tray text are updated on the UI thread,
        // whatever thread raised the event.
        Dispatcher.InvokeAsync(() =>
        {
            RealtimeStatusText.Text = status;
            // Only this exact status string counts as live. Any other status text is shown as-is
            // in the summary and in the tray tooltip.
            var isLive = status == "实时在线";
            RealtimeDot.Fill = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(isLive ? "#30A978" : "#D64545"));
            ConnectionSummaryText.Text = isLive ? "实时连接正常" : status;
            _trayIcon.Text = isLive ? "智慧课堂大屏端 · 实时在线" : $"智慧课堂大屏端 · {status}";
        });
    }

    private void RealtimeClient_OnClassroomUpdated(object? sender, JsonElement payload)
    {
        // Announcements are handled first. A non-empty assignments array then triggers a quiet
        // notifying refresh, which is skipped if a refresh is already running.
        _ = Dispatcher.InvokeAsync(async () =>
        {
            if (payload.TryGetProperty("announcements", out var announcements) && announcements.ValueKind == JsonValueKind.Array)
            {
                // A JSON null array yields an empty list.
                var items = JsonSerializer.Deserialize<List<AnnouncementDto>>(announcements.GetRawText(), _jsonOptions) ?? new();
                foreach (var announcement in items)
                {
                    // Announcements without a time, or whose time has passed, are queued at once.
                    // Future ones wait on their own task.
                    if (announcement.ScheduledAt is { } scheduledAt && scheduledAt > DateTimeOffset.Now)
                    {
                        _ = EnqueueScheduledAnnouncementAsync(announcement);
                    }
                    else
                    {
                        _announcementQueue.Enqueue(announcement);
                    }
                }
                ProcessAnnouncementQueue();
            }

            if (payload.TryGetProperty("assignments", out var assignments) && assignments.ValueKind == JsonValueKind.Array && assignments.GetArrayLength() > 0)
            {
                await RefreshCurrentClassroomAsync(notifyNewAssignments: true, quiet: true);
            }
        });
    }

    /// <summary>
    /// Recomputes the wait from the current time, so a time that has passed by now enqueues without
    /// delay. The enqueue runs on the Dispatcher to keep the queue single-threaded.
    /// </summary>
    private async Task EnqueueScheduledAnnouncementAsync(AnnouncementDto announcement)
    {
        var delay = announcement.ScheduledAt!.Value - DateTimeOffset.Now;
        if (delay > TimeSpan.Zero)
        {
            await Task.Delay(delay);
        }

        await Dispatcher.InvokeAsync(() =>
        {
            _announcementQueue.Enqueue(announcement);
            ProcessAnnouncementQueue();
        });
    }

    /// <summary>
    /// ShowDialog runs a nested message loop, so other Dispatcher work, such as refreshes and new
    /// enqueues, continues while an alert is open. Those enqueues return at the guard and are shown
    /// by this loop after the current dialog closes.
    /// </summary>
    private async void ProcessAnnouncementQueue()
    {
        if (_processingAlerts)
        {
            return;
        }

        _processingAlerts = true;
        try
        {
            while (_announcementQueue.TryDequeue(out var announcement))
            {
                var window = new AlertWindow(announcement, _speechService, AcknowledgeAnnouncementAsync);
                window.ShowDialog();
                // Lets pending Dispatcher work run between consecutive alerts.
                await Task.Yield();
            }
        }
        finally
        {
            _processingAlerts = false;
        }
    }

    /// <summary>
    /// API errors are not caught here and propagate to the alert window that invokes this callback.
    /// </summary>
    private async Task AcknowledgeAnnouncementAsync(long announcementId)
    {
        await _apiClient.AcknowledgeAsync(announcementId);
    }

    private void ShowAssignmentToast(AssignmentDto assignment)
    {
        var toast = new AssignmentToastWindow(assignment);
        // View restores the window, switches to the assignments panel and opens the detail dialog.
        toast.ViewRequested += (_, item) =>
        {
            ShowFromTray();
            ShowPanel("assignments");
            ShowAssignmentDetails(item);
        };
        toast.Show();
    }

    private void ShowAssignmentDetails(AssignmentDto assignment)
    {
        var window = new AssignmentDetailWindow(assignment);
        // Owner is set only while this window is visible, so a detail opened while the window is
        // hidden to the tray stands on its own.
        if (IsVisible)
        {
            window.Owner = this;
        }
        window.ShowDialog();
    }

    private void AssignmentList_OnMouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // The cast assumes this handler is attached only to a ListView.
        if (((System.Windows.Controls.ListView)sender).SelectedItem is AssignmentDto assignment)
        {
            ShowAssignmentDetails(assignment);
        }
    }

    private void AssignmentsGrid_OnMouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (AssignmentsGrid.SelectedItem is AssignmentDto assignment)
        {
            ShowAssignmentDetails(assignment);
        }
    }

    private void Navigation_OnChecked(object sender, RoutedEventArgs e)
    {
        // Checked can fire while the XAML is still loading. Until IsInitialized is true it is
        // ignored. An element without a Tag shows the home panel.
        if (!IsInitialized || sender is not FrameworkElement element)
        {
            return;
        }

        ShowPanel(element.Tag?.ToString() ?? "home");
    }

    /// <summary>
    /// Shows exactly one panel. An unknown name collapses all four.
    /// </summary>
    private void ShowPanel(string panel)
    {
        HomePanel.Visibility = panel == "home" ? Visibility.Visible : Visibility.Collapsed;
        AssignmentsPanel.Visibility = panel == "assignments" ? Visibility.Visible : Visibility.Collapsed;
        SchedulePanel.Visibility = panel == "schedule" ? Visibility.Visible : Visibility.Collapsed;
        SettingsPanel.Visibility = panel == "settings" ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Writes into the shared settings object, so CloseToTray takes effect at the next close even
    /// before the file is saved.
    /// </summary>
    private void SaveSettingsButton_OnClick(object sender, RoutedEventArgs e)
    {
        _settings.CloseToTray = CloseToTrayCheckBox.IsChecked == true;
        _settings.StartWithWindows = StartWithWindowsCheckBox.IsChecked == true;
        _settings.StartMinimized = StartMinimizedCheckBox.IsChecked == true;
        _settingsService.Save(_settings);
        FooterStatusText.Text = "设置已保存";
    }

    private void HideButton_OnClick(object sender, RoutedEventArgs e)
    {
        HideToTray(showTip: true);
    }

    private void MainWindow_OnStateChanged(object? sender, EventArgs e)
    {
        // Minimizing hides to the tray without the balloon tip.
        if (WindowState == WindowState.Minimized)
        {
            HideToTray(showTip: false);
        }
    }

    private void MainWindow_OnClosing(object? sender, CancelEventArgs e)
    {
        // With close-to-tray set, closing only hides the window and the application keeps running.
        if (!_allowExit && _settings.CloseToTray)
        {
            e.Cancel = true;
            HideToTray(showTip: true);
        }
        else if (!_allowExit)
        {
            // Without close-to-tray a close is a full exit, so it takes the exit path, which
            // disposes the icon, the timer and both clients before Shutdown closes the window.
            e.Cancel = true;
            _ = ExitApplicationAsync();
        }
    }

    private void HideToTray(bool showTip)
    {
        Hide();
        if (showTip && !_trayTipShown)
        {
            _trayIcon.ShowBalloonTip(2500, "智慧课堂大屏端", "程序仍在后台接收叫号和作业消息。", ToolTipIcon.Info);
            _trayTipShown = true;
        }
    }

    /// <summary>
    /// Restoring Normal undoes a minimize before Activate brings the window forward.
    /// </summary>
    private void ShowFromTray()
    {
        Show();
        WindowState = WindowState.Normal;
        Activate();
    }

    private async void ExitButton_OnClick(object sender, RoutedEventArgs e)
    {
        await ExitApplicationAsync();
    }

    private async Task ExitApplicationAsync()
    {
        // Set first so the window close caused by Shutdown is not cancelled. Stopping the timer
        // prevents new refreshes during teardown.
        _allowExit = true;
        _refreshTimer.Stop();
        _trayIcon.Visible = false;
        _trayIcon.Dispose();
        await _realtimeClient.DisposeAsync();
        try
        {
            // Logout is best effort. Any failure is swallowed so that shutdown always proceeds.
            await _apiClient.LogoutAsync();
        }
        catch
        {
            // 退出时以本地安全退出为主。
        }
        // Disposed only after logout, which still needs the HTTP client.
        _apiClient.Dispose();
        System.Windows.Application.Current.Shutdown();
    }
}
