namespace SmartClassroom.Display.Models;

public sealed class AssignmentDto
{
    public long Id { get; set; }

    public string Title { get; set; } = string.Empty;

    public string? Content { get; set; }

    /// <summary>The due date as the server words it, e.g. "12月18日 18:00 截止".</summary>
    public string DueText { get; set; } = string.Empty;

    public string? AttachmentName { get; set; }

    public string? Url { get; set; }

    public DateTimeOffset CreatedAt { get; set; }

    // The home list has no item template and shows this text for each assignment.
    public override string ToString() => $"{Title} · {DueText}";
}
