/*
 * Posts teacher-side data with a plain HttpClient and checks what the display's clients see, both
 * in replies and on the live link. xUnit runs InitializeAsync before each test, which starts the
 * server and reads back its bound address for the clients, and runs DisposeAsync after it.
 * Refusals are checked by the status and message an ApiException carries. Pushes are checked by
 * reading ClassroomUpdated payloads into the app's DTOs with snake_case names. Channels and a
 * TaskCompletionSource turn the client's events into awaitable values, each wait bounded by Wait.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Channels;
using ClassroomServer;
using Microsoft.AspNetCore.Builder;
using SmartClassroom.Display.Models;
using SmartClassroom.Display.Services;

namespace SmartClassroom.Display.Tests;

/// <summary>
/// The jobs that need the school's server, run against the stand-in through the program's own
/// ApiClient and RealtimeClient. Each test gets a fresh server on a free port.
/// </summary>
public sealed class ServerJobsTests : IAsyncLifetime
{
    /// <summary>
    /// Both display01 and display02 log in with this password.
    /// </summary>
    private const string Password = "Display@2026";
    /// <summary>
    /// Upper bound on each wait for a status or a push, so a missing event fails the test instead
    /// of hanging it.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
    // The options MainWindow reads pushed announcements with.
    private static readonly JsonSerializerOptions SnakeCase = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };

    /// <summary>
    /// Port 0 lets the OS choose the port, and the real one is read from Urls after StartAsync. The
    /// Warning level keeps request logs out of the test output.
    /// </summary>
    private readonly WebApplication _server = StandInServer.Build(
        ["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
    /// <summary>
    /// Used only for the teacher endpoints, which take no token, so it never logs in.
    /// </summary>
    private readonly HttpClient _teacher = new();
    private string _url = string.Empty;

    public async Task InitializeAsync()
    {
        await _server.StartAsync();
        // Single holds because exactly one URL was passed in; it returns the address actually
        // bound, not port 0.
        _url = _server.Urls.Single();
        // The trailing slash matters: without it, relative paths such as
        // classrooms/1/announcements would replace the teacher segment instead of being appended
        // to it.
        _teacher.BaseAddress = new Uri(_url + "/api/teacher/");
    }

    public async Task DisposeAsync()
    {
        _teacher.Dispose();
        // StopAsync signals ApplicationStopping, which ends any live link still receiving, before
        // DisposeAsync releases the host.
        await _server.StopAsync();
        await _server.DisposeAsync();
    }

    [Fact]
    public async Task LoginListsClassroomsAndShowsAClassroom()
    {
        using var api = new ApiClient(_url);
        var login = await api.LoginAsync("display01", Password);
        Assert.Equal("高一年级大屏", login.User.Name);

        var classrooms = await api.GetClassroomsAsync();
        Assert.Equal(["高一（1）班", "高一（2）班"], classrooms.Data.Select(item => item.Name));

        // Takes the second listed classroom, whose id the realtime URL check below expects to be
        // 2.
        var detail = await api.GetClassroomAsync(classrooms.Data[1].Id);
        Assert.Equal("高一（2）班", detail.Data.Name);
        var report = Assert.Single(detail.Assignments, item => item.Id == 202);
        // An assignment's ToString is expected to join the title and the due text with a middle
        // dot.
        Assert.Equal("物理：牛顿第二定律实验报告 · 12月18日 18:00 截止", report.ToString());
        Assert.Equal("实验报告模板.docx", report.AttachmentName);
        // DateTimeOffset equality compares instants, so this checks the moment, not the offset.
        Assert.Equal(new DateTimeOffset(2026, 12, 12, 15, 20, 0, TimeSpan.FromHours(8)), report.CreatedAt);
        Assert.Equal(15, detail.Schedule.Count);
        Assert.Contains(detail.Schedule, entry => entry is { Weekday: 2, Period: 3, Subject: "音乐" });
        // The server builds this URL from the request, so it must use ws over plain HTTP, the port
        // actually bound, and the token as the last query parameter.
        Assert.StartsWith($"ws://{new Uri(_url).Authority}/realtime/classrooms/2?token=", detail.Realtime.Url);

        // The app says "当前账号尚未分配班级" for an account without classrooms.
        using var spare = new ApiClient(_url);
        await spare.LoginAsync("display02", Password);
        // An account with no classrooms gets an empty list, not an error.
        Assert.Empty((await spare.GetClassroomsAsync()).Data);
    }

    [Fact]
    public async Task RefusalsReachTheAppWithItsWording()
    {
        using var api = new ApiClient(_url);
        // The login refusal comes back as a 422 with a message body, and ApiException carries that
        // message.
        var wrongPassword = await Assert.ThrowsAsync<ApiException>(() => api.LoginAsync("display01", "wrong"));
        Assert.Equal("账号或密码错误。", wrongPassword.Message);

        await api.LoginAsync("display01", Password);
        var notOurs = await Assert.ThrowsAsync<ApiException>(() => api.GetClassroomAsync(3));
        Assert.Equal((HttpStatusCode.Forbidden, "当前账号无权访问该班级。"), (notOurs.StatusCode, notOurs.Message));
        var unknown = await Assert.ThrowsAsync<ApiException>(() => api.GetClassroomAsync(99));
        Assert.Equal((HttpStatusCode.NotFound, "请求的数据不存在。"), (unknown.StatusCode, unknown.Message));

        // A live link that the server refuses is reported and tried again.
        var detail = await api.GetClassroomAsync(1);
        await using var realtime = new RealtimeClient();
        var statuses = Channel.CreateUnbounded<string>();
        realtime.StatusChanged += (_, status) => statuses.Writer.TryWrite(status);
        // The token is the last part of the URL, so appending 0 makes it unknown and the server
        // refuses before the upgrade.
        realtime.Start(new RealtimeDto { Url = detail.Realtime.Url + "0" });
        Assert.Equal("正在连接…", await statuses.Reader.ReadAsync().AsTask().WaitAsync(Wait));
        // The connecting status comes first, then the reconnecting status once the refused attempt
        // fails, showing the client keeps trying.
        Assert.Equal("实时连接已断开，正在重连…", await statuses.Reader.ReadAsync().AsTask().WaitAsync(Wait));
    }

    [Fact]
    public async Task PushedAnnouncementAndAssignmentArriveOnTheLiveLink()
    {
        using var api = new ApiClient(_url);
        await api.LoginAsync("display01", Password);
        var detail = await api.GetClassroomAsync(1);
        await using var realtime = new RealtimeClient();
        // Completed on the online status, so nothing is posted before the link is up.
        var online = new TaskCompletionSource();
        var updates = Channel.CreateUnbounded<JsonElement>();
        realtime.StatusChanged += (_, status) => { if (status == "实时在线") online.TrySetResult(); };
        realtime.ClassroomUpdated += (_, data) => updates.Writer.TryWrite(data);
        realtime.Start(detail.Realtime);
        await online.Task.WaitAsync(Wait);

        var scheduledAt = new DateTimeOffset(2026, 12, 18, 8, 0, 0, TimeSpan.FromHours(8));
        // Posted with snake_case names and a +08:00 time, so every field of the pushed copy can be
        // compared with what was sent.
        await PostAsync("classrooms/1/announcements", new
        {
            type = "call", content = "请张三同学到办公室", sender = "李", requires_feedback = true,
            display_mode = "fullscreen", duration_seconds = 30, voice_enabled = true, repeat_count = 2,
            scheduled_at = scheduledAt,
        });
        var pushed = await updates.Reader.ReadAsync().AsTask().WaitAsync(Wait);
        // Each push is a classroom update, and its announcements array must hold just the new one.
        var announcement = Assert.Single(pushed.GetProperty("announcements").Deserialize<List<AnnouncementDto>>(SnakeCase)!);
        Assert.True(announcement.Id > 0);
        Assert.Equal(("call", "请张三同学到办公室", "李", "fullscreen"), (announcement.Type, announcement.Content, announcement.Sender, announcement.DisplayMode));
        Assert.Equal((true, 30, true, 2), (announcement.RequiresFeedback, announcement.DurationSeconds, announcement.VoiceEnabled, announcement.RepeatCount));
        Assert.Equal(scheduledAt, announcement.ScheduledAt);

        await PostAsync("classrooms/1/assignments", new { title = "地理：等高线作图", content = "画出校园等高线。", due_text = "12月19日 18:00 截止" });
        pushed = await updates.Reader.ReadAsync().AsTask().WaitAsync(Wait);
        var assignment = Assert.Single(pushed.GetProperty("assignments").Deserialize<List<AssignmentDto>>(SnakeCase)!);
        Assert.Equal("地理：等高线作图", assignment.Title);
        // The pushed id must match an assignment that the classroom detail now returns with the
        // same due text.
        Assert.Contains((await api.GetClassroomAsync(1)).Assignments, item => item.Id == assignment.Id && item.DueText == "12月19日 18:00 截止");
    }

    [Fact]
    public async Task AcknowledgingAnAnnouncement()
    {
        using var api = new ApiClient(_url);
        await api.LoginAsync("display01", Password);
        // The same body goes to classroom 1, which display01 holds, and to classroom 3, which it
        // does not.
        var broadcast = new { type = "broadcast", content = "下午大扫除", requires_feedback = true, display_mode = "dialog", duration_seconds = 20 };
        var ours = await PostAsync("classrooms/1/announcements", broadcast);
        var notOurs = await PostAsync("classrooms/3/announcements", broadcast);

        Assert.NotEmpty((await api.AcknowledgeAsync(ours.GetProperty("id").GetInt64())).Message);
        // Acknowledging another classroom's announcement is 403; an id that no announcement has is
        // 404.
        var refused = await Assert.ThrowsAsync<ApiException>(() => api.AcknowledgeAsync(notOurs.GetProperty("id").GetInt64()));
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        var unknown = await Assert.ThrowsAsync<ApiException>(() => api.AcknowledgeAsync(999));
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
    }

    [Fact]
    public async Task LoggedOutTokenStopsWorking()
    {
        using var api = new ApiClient(_url);
        await api.LoginAsync("display01", Password);
        await api.LogoutAsync();

        // After logout the server no longer accepts the token and answers 401 with no body.
        // ApiClient reports that with the wording checked below.
        var expired = await Assert.ThrowsAsync<ApiException>(() => api.GetClassroomsAsync());
        Assert.Equal("登录状态已失效，请重新登录。", expired.Message);
    }

    /// <summary>
    /// Posts a teacher-side body, requires 201 Created, and returns the stored object so callers
    /// can read the id the server assigned.
    /// </summary>
    private async Task<JsonElement> PostAsync(string path, object body)
    {
        using var response = await _teacher.PostAsJsonAsync(path, body);
        Assert.Equal(HttpStatusCode.Created, response.StatusCode);
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }
}
