// Part of the stand-in for the school's server (see Program.cs), not the real server.
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;

namespace ClassroomServer;

/// <summary>
/// All of the stand-in's state, in memory: it starts from the seed file and is lost on exit.
/// </summary>
public sealed class ClassroomStore
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };

    private readonly object _lock = new();
    private readonly List<Account> _accounts;
    private readonly Dictionary<long, Classroom> _classrooms;
    private readonly Dictionary<string, Account> _tokens = new();
    private readonly Dictionary<long, long> _announcementClassrooms = new();
    private readonly List<(long AnnouncementId, string Login, DateTimeOffset At)> _acknowledgements = new();
    private readonly List<(long ClassroomId, Channel<byte[]> Outbox)> _links = new();
    private long _lastAssignmentId;
    private long _lastAnnouncementId;

    public ClassroomStore(Seed seed)
    {
        _accounts = seed.Accounts;
        _classrooms = seed.Classrooms.ToDictionary(classroom => classroom.Id);
        _lastAssignmentId = seed.Classrooms.SelectMany(classroom => classroom.Assignments).Select(item => item.Id).DefaultIfEmpty().Max();
    }

    public static ClassroomStore Load(string path)
        => new(JsonSerializer.Deserialize<Seed>(File.ReadAllText(path), Json) ?? throw new InvalidDataException(path));

    /// <returns>A new token, or null when the account or password is wrong.</returns>
    public (string Token, Account Account)? Login(string login, string password)
    {
        var account = _accounts.FirstOrDefault(item => item.Login == login && item.Password == password);
        if (account is null)
        {
            return null;
        }

        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        lock (_lock)
        {
            _tokens[token] = account;
        }
        return (token, account);
    }

    public void Logout(string token)
    {
        lock (_lock)
        {
            _tokens.Remove(token);
        }
    }

    public Account? Authenticate(string? token)
    {
        lock (_lock)
        {
            return token is not null && _tokens.TryGetValue(token, out var account) ? account : null;
        }
    }

    /// <returns>The status that refuses the account this classroom (401, 404 or 403), or null when it may use it.</returns>
    public int? Refusal(Account? account, long? classroomId)
    {
        if (account is null)
        {
            return StatusCodes.Status401Unauthorized;
        }
        if (classroomId is not { } id || !_classrooms.ContainsKey(id))
        {
            return StatusCodes.Status404NotFound;
        }
        return account.ClassroomIds.Contains(id) ? null : StatusCodes.Status403Forbidden;
    }

    public List<Classroom> ClassroomsOf(Account account)
        => account.ClassroomIds.Where(_classrooms.ContainsKey).Order().Select(Snapshot).ToList();

    /// <summary>A copy, so that a response is not written while a teacher's post changes the lists.</summary>
    public Classroom Snapshot(long classroomId)
    {
        lock (_lock)
        {
            var classroom = _classrooms[classroomId];
            return classroom with { Assignments = classroom.Assignments.ToList(), Schedule = classroom.Schedule.ToList() };
        }
    }

    public long? ClassroomOfAnnouncement(long announcementId)
    {
        lock (_lock)
        {
            return _announcementClassrooms.TryGetValue(announcementId, out var classroomId) ? classroomId : null;
        }
    }

    public void Acknowledge(long announcementId, Account account)
    {
        var at = DateTimeOffset.Now;
        lock (_lock)
        {
            _acknowledgements.Add((announcementId, account.Login, at));
        }
        Console.WriteLine($"公告 {announcementId} 已由账号 {account.Login} 于 {at:yyyy-MM-dd HH:mm:ss zzz} 确认收到。");
    }

    /// <returns>The stored announcement, or null when there is no such classroom.</returns>
    public Announcement? AddAnnouncement(long classroomId, Announcement posted)
    {
        lock (_lock)
        {
            if (!_classrooms.ContainsKey(classroomId))
            {
                return null;
            }

            var announcement = posted with { Id = ++_lastAnnouncementId };
            _announcementClassrooms[announcement.Id] = classroomId;
            Send(classroomId, new { announcements = new[] { announcement } });
            return announcement;
        }
    }

    /// <returns>The stored assignment, or null when there is no such classroom.</returns>
    public Assignment? AddAssignment(long classroomId, Assignment posted)
    {
        lock (_lock)
        {
            if (!_classrooms.TryGetValue(classroomId, out var classroom))
            {
                return null;
            }

            var assignment = posted with { Id = ++_lastAssignmentId, CreatedAt = DateTimeOffset.Now };
            classroom.Assignments.Add(assignment);
            Send(classroomId, new { assignments = new[] { assignment } });
            return assignment;
        }
    }

    /// <summary>
    /// Registers a link before its upgrade, so that whatever is posted once the client counts
    /// itself connected is waiting for it. One task per link writes its outbox to the socket.
    /// </summary>
    public Channel<byte[]> OpenLink(long classroomId)
    {
        var outbox = Channel.CreateUnbounded<byte[]>();
        lock (_lock)
        {
            _links.Add((classroomId, outbox));
        }
        return outbox;
    }

    public void CloseLink(Channel<byte[]> outbox)
    {
        lock (_lock)
        {
            _links.RemoveAll(link => link.Outbox == outbox);
        }
        outbox.Writer.TryComplete();
    }

    // Called under the lock, so that messages keep the order in which they were posted.
    private void Send(long classroomId, object data)
    {
        var message = JsonSerializer.SerializeToUtf8Bytes(new { @event = "classroom.updated", data }, Json);
        foreach (var link in _links.Where(link => link.ClassroomId == classroomId))
        {
            link.Outbox.Writer.TryWrite(message);
        }
    }
}
