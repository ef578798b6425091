namespace SmartClassroom.Display.Models;

public sealed class CollectionResponse<T>
{
    public List<T> Data { get; set; } = new();
}

public sealed class ClassroomDto
{
    public long Id { get; set; }

    public string Name { get; set; } = string.Empty;
}

public sealed class ClassroomDetailResponse
{
    public ClassroomDto Data { get; set; } = new();

    public List<AssignmentDto> Assignments { get; set; } = new();

    public List<ScheduleEntryDto> Schedule { get; set; } = new();

    public RealtimeDto Realtime { get; set; } = new();
}

/// <summary>
/// The url already carries its own credential, so RealtimeClient connects to it as it is.
/// </summary>
public sealed class RealtimeDto
{
    public string Url { get; set; } = string.Empty;
}

public sealed class ScheduleEntryDto
{
    /// <summary>1 is Monday … 7 is Sunday.</summary>
    public int Weekday { get; set; }

    public int Period { get; set; }

    public string Subject { get; set; } = string.Empty;
}
