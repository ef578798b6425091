// Part of the stand-in for the school's server (see Program.cs), not the real server.
using System.Net.WebSockets;
using System.Threading.Channels;

namespace ClassroomServer;

/// <summary>The stand-in's endpoints (shared/api.md); tests build it in-process the same way.</summary>
public static class StandInServer
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.ConfigureHttpJsonOptions(options =>
            options.SerializerOptions.PropertyNamingPolicy = ClassroomStore.Json.PropertyNamingPolicy);
        var app = builder.Build();
        var store = ClassroomStore.Load(Path.Combine(AppContext.BaseDirectory, "seed.json"));
        var stopping = app.Lifetime.ApplicationStopping;
        app.UseWebSockets();

        app.MapPost("api/desktop/v1/auth/login", (LoginRequest request) =>
            store.Login(request.Account, request.Password) is (var token, var account)
                ? Results.Ok(new { token, user = new { name = account.Name } })
                : Results.Json(new { message = "账号或密码错误。" }, statusCode: StatusCodes.Status422UnprocessableEntity));

        app.MapDelete("api/desktop/v1/auth/token", (HttpContext context) =>
        {
            var token = BearerToken(context);
            if (store.Authenticate(token) is null)
            {
                return Results.Unauthorized();
            }

            store.Logout(token!);
            return Results.Ok(new { message = "已退出登录。" });
        });

        app.MapGet("api/desktop/v1/classrooms", (HttpContext context) =>
            store.Authenticate(BearerToken(context)) is { } account
                ? Results.Ok(new { data = store.ClassroomsOf(account).Select(item => new { item.Id, item.Name }) })
                : Results.Unauthorized());

        app.MapGet("api/desktop/v1/classrooms/{id:long}", (long id, HttpContext context) =>
        {
            var token = BearerToken(context);
            if (store.Refusal(store.Authenticate(token), id) is { } status)
            {
                return Results.StatusCode(status);
            }

            var classroom = store.Snapshot(id);
            var scheme = context.Request.IsHttps ? "wss" : "ws";
            return Results.Ok(new
            {
                data = new { classroom.Id, classroom.Name },
                assignments = classroom.Assignments,
                schedule = classroom.Schedule,
                realtime = new { url = $"{scheme}://{context.Request.Host}/realtime/classrooms/{id}?token={Uri.EscapeDataString(token!)}" },
            });
        });

        app.MapPost("api/desktop/v1/announcements/{id:long}/ack", (long id, HttpContext context) =>
        {
            var account = store.Authenticate(BearerToken(context));
            if (store.Refusal(account, store.ClassroomOfAnnouncement(id)) is { } status)
            {
                return Results.StatusCode(status);
            }

            store.Acknowledge(id, account!);
            return Results.Ok(new { message = "已反馈收到。" });
        });

        app.Map("realtime/classrooms/{id:long}", async (long id, HttpContext context) =>
        {
            // Refused before the upgrade, like the HTTP calls.
            if (store.Refusal(store.Authenticate(context.Request.Query["token"]), id) is { } status)
            {
                return Results.StatusCode(status);
            }
            if (!context.WebSockets.IsWebSocketRequest)
            {
                return Results.BadRequest();
            }

            var outbox = store.OpenLink(id);
            try
            {
                using var socket = await context.WebSockets.AcceptWebSocketAsync();
                var sending = SendAsync(socket, outbox.Reader);
                await ReceiveUntilClosedAsync(socket, stopping);
                // Completing the outbox ends the sending task.
                store.CloseLink(outbox);
                await sending;
            }
            finally
            {
                // Also when the upgrade fails; a second call changes nothing.
                store.CloseLink(outbox);
            }
            return Results.Empty;
        });

        // The teacher side: no token, the app never calls it.
        app.MapPost("api/teacher/classrooms/{id:long}/announcements", (long id, Announcement announcement) =>
            store.AddAnnouncement(id, announcement) is { } stored
                ? Results.Json(stored, statusCode: StatusCodes.Status201Created)
                : Results.NotFound());

        app.MapPost("api/teacher/classrooms/{id:long}/assignments", (long id, Assignment assignment) =>
            store.AddAssignment(id, assignment) is { } stored
                ? Results.Json(stored, statusCode: StatusCodes.Status201Created)
                : Results.NotFound());

        return app;
    }

    private static string? BearerToken(HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header["Bearer ".Length..] : null;
    }

    private static async Task SendAsync(WebSocket socket, ChannelReader<byte[]> outbox)
    {
        try
        {
            await foreach (var message in outbox.ReadAllAsync())
            {
                await socket.SendAsync(message, WebSocketMessageType.Text, endOfMessage: true, CancellationToken.None);
            }
        }
        catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException)
        {
            // The client has gone; the receiving side ends the link.
        }
    }

    private static async Task ReceiveUntilClosedAsync(WebSocket socket, CancellationToken stopping)
    {
        // The client sends nothing: reading only notices when it goes away.
        var buffer = new byte[1024];
        try
        {
            while ((await socket.ReceiveAsync(buffer, stopping)).MessageType != WebSocketMessageType.Close)
            {
            }
            await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
        {
        }
    }
}
