/*
 * Wraps one HttpClient for the desktop API under the server address given at construction. Login
 * stores the returned token as a bearer header for all later calls. The other methods list
 * classrooms, fetch a classroom's detail, acknowledge announcements and revoke the token. Every
 * response passes through ReadAsync, which deserializes success bodies with snake_case options and
 * turns failures into an ApiException carrying the status code.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using SmartClassroom.Display.Models;

namespace SmartClassroom.Display.Services;

public sealed class ApiClient : IDisposable
{
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Request bodies, dictionary keys and response properties use snake_case, and reading ignores
    /// case.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DictionaryKeyPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
    };

    public ApiClient(string serverUrl)
    {
        _httpClient = new HttpClient
        {
            BaseAddress = new Uri(serverUrl.Trim().TrimEnd('/') + "/", UriKind.Absolute),
            Timeout = TimeSpan.FromSeconds(20),
        };
        _httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("SmartClassroom-Display/0.1.0");
    }

    public async Task<LoginResponse> LoginAsync(string account, string password, CancellationToken cancellationToken = default)
    {
        // The anonymous object's names pass through the snake_case policy, so the body keys are
        // account, password and device_name.
        using var response = await _httpClient.PostAsJsonAsync("api/desktop/v1/auth/login", new
        {
            account,
            password,
            device_name = "大屏端 · " + Environment.MachineName,
        }, _jsonOptions, cancellationToken);

        var result = await ReadAsync<LoginResponse>(response, cancellationToken);
        // The token is stored only after ReadAsync succeeds. A failed login throws first and
        // leaves any earlier header in place.
        SetToken(result.Token);
        return result;
    }

    public void SetToken(string token)
    {
        // Set on the default headers, so it applies to every later request made by this client.
        _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
    }

    public Task<CollectionResponse<ClassroomDto>> GetClassroomsAsync(CancellationToken cancellationToken = default)
        => GetAsync<CollectionResponse<ClassroomDto>>("api/desktop/v1/classrooms", cancellationToken);

    public Task<ClassroomDetailResponse> GetClassroomAsync(long classroomId, CancellationToken cancellationToken = default)
        => GetAsync<ClassroomDetailResponse>($"api/desktop/v1/classrooms/{classroomId}", cancellationToken);

    public async Task<MessageResponse> AcknowledgeAsync(long announcementId, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsync($"api/desktop/v1/announcements/{announcementId}/ack", null, cancellationToken);
        return await ReadAsync<MessageResponse>(response, cancellationToken);
    }

    public async Task LogoutAsync(CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Delete, "api/desktop/v1/auth/token");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        // The body is read only so that errors turn into ApiException. The parsed message is
        // discarded.
        await ReadAsync<MessageResponse>(response, cancellationToken);
    }

    public void Dispose() => _httpClient.Dispose();

    private async Task<T> GetAsync<T>(string path, CancellationToken cancellationToken)
    {
        using var response = await _httpClient.GetAsync(path, cancellationToken);
        return await ReadAsync<T>(response, cancellationToken);
    }

    /// <summary>
    /// A successful response whose JSON is null also becomes an ApiException, carrying the success
    /// status code.
    /// </summary>
    private async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
        {
            return await response.Content.ReadFromJsonAsync<T>(_jsonOptions, cancellationToken)
                   ?? throw new ApiException("服务器返回了空数据。", response.StatusCode);
        }

        // Error text comes from a JSON "message" string when one exists. Other bodies fall back to
        // a message based on the status code; for example, a 502 gives "服务器请求失败（502）".
        var raw = await response.Content.ReadAsStringAsync(cancellationToken);
        string? message = null;
        try
        {
            using var json = JsonDocument.Parse(raw);
            // A "message" is used only when the root is an object and the value is a string. For
            // example, a body of {"message": 5} falls back to the status-based text.
            message = json.RootElement.ValueKind == JsonValueKind.Object
                      && json.RootElement.TryGetProperty("message", out var messageElement)
                      && messageElement.ValueKind == JsonValueKind.String
                ? messageElement.GetString()
                : null;
        }
        catch (JsonException)
        {
            // 兼容非 JSON 的网关错误。
        }

        message ??= response.StatusCode switch
        {
            HttpStatusCode.Unauthorized => "登录状态已失效，请重新登录。",
            HttpStatusCode.Forbidden => "当前账号无权访问该班级。",
            HttpStatusCode.NotFound => "请求的数据不存在。",
            _ => $"服务器请求失败（{(int)response.StatusCode}）。",
        };
        throw new ApiException(message, response.StatusCode);
    }
}

/// <summary>
/// Carries the HTTP status code alongside the readable message so callers can tell failures apart,
/// for example a 401 from a 404.
/// </summary>
public sealed class ApiException : Exception
{
    public ApiException(string message, HttpStatusCode statusCode) : base(message)
    {
        StatusCode = statusCode;
    }

    public HttpStatusCode StatusCode { get; }
}
