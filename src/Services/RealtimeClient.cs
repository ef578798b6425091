using System.IO;
using System.Net.WebSockets;
using System.Text.Json;
using SmartClassroom.Display.Models;

namespace SmartClassroom.Display.Services;

/// <summary>
/// Keeps the live link to a classroom open, reconnecting after every failure. Events are raised
/// from a background task, so handlers marshal to the UI thread themselves.
/// </summary>
public sealed class RealtimeClient : IAsyncDisposable
{
    private static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(5);
    private CancellationTokenSource? _cancellation;
    private Task _loop = Task.CompletedTask;

    public event EventHandler<string>? StatusChanged;

    public event EventHandler<JsonElement>? ClassroomUpdated;

    public void Start(RealtimeDto realtime)
    {
        _cancellation?.Cancel();
        var cancellation = new CancellationTokenSource();
        _cancellation = cancellation;
        _loop = Task.Run(() => RunAsync(realtime.Url, cancellation.Token));
    }

    public async ValueTask DisposeAsync()
    {
        _cancellation?.Cancel();
        await _loop;
        _cancellation?.Dispose();
    }

    private async Task RunAsync(string url, CancellationToken cancellationToken)
    {
        while (true)
        {
            try
            {
                using var socket = new ClientWebSocket();
                StatusChanged?.Invoke(this, "正在连接…");
                await socket.ConnectAsync(new Uri(url), cancellationToken);
                StatusChanged?.Invoke(this, "实时在线");
                await ReceiveAsync(socket, cancellationToken);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception)
            {
                // Any other failure ends, like a close from the server, in a retry below.
            }

            StatusChanged?.Invoke(this, "实时连接已断开，正在重连…");
            try
            {
                await Task.Delay(ReconnectDelay, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    private async Task ReceiveAsync(ClientWebSocket socket, CancellationToken cancellationToken)
    {
        var buffer = new byte[8192];
        using var message = new MemoryStream();
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer.AsMemory(), cancellationToken);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                return;
            }

            // A message may span several frames; it is read only once the last one is in.
            message.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage)
            {
                continue;
            }

            if (result.MessageType == WebSocketMessageType.Text)
            {
                using var json = JsonDocument.Parse(message.ToArray());
                if (json.RootElement.TryGetProperty("event", out var name) && name.ValueEquals("classroom.updated")
                    && json.RootElement.TryGetProperty("data", out var data))
                {
                    // Cloned because the handler reads it later, after this document is disposed.
                    ClassroomUpdated?.Invoke(this, data.Clone());
                }
            }

            message.SetLength(0);
        }
    }
}
