// Part of the stand-in for the school's server: the wire shapes of shared/api.md, written as
// the stand-in sends them, and the shape of its seed file.

namespace ClassroomServer;

public sealed record Assignment(long Id, string Title, string? Content, string DueText, string? AttachmentName, string? Url, DateTimeOffset CreatedAt);

public sealed record ScheduleEntry(int Weekday, int Period, string Subject);

public sealed record Announcement(long Id, string Type, string Content, string? Sender, bool RequiresFeedback, string DisplayMode, int DurationSeconds, bool VoiceEnabled, int RepeatCount, DateTimeOffset? ScheduledAt);

public sealed record LoginRequest(string Account, string Password, string? DeviceName);

public sealed record Account(string Login, string Password, string Name, List<long> ClassroomIds);

public sealed record Classroom(long Id, string Name, List<Assignment> Assignments, List<ScheduleEntry> Schedule);

public sealed record Seed(List<Account> Accounts, List<Classroom> Classrooms);
