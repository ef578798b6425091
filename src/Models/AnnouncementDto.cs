/*
 * Holds one announcement as it arrives on the live link; the tests fill it from lower snake_case
 * JSON, with fields such as duration_seconds.
 */
namespace SmartClassroom.Display.Models;

public sealed class AnnouncementDto
{
    public long Id { get; set; }

    /// <summary>"call" (课堂叫号) or "broadcast".</summary>
    public string Type { get; set; } = string.Empty;

    public string Content { get; set; } = string.Empty;

    public string? Sender { get; set; }

    public bool RequiresFeedback { get; set; }

    /// <summary>"fullscreen", "banner" or "dialog".</summary>
    public string DisplayMode { get; set; } = string.Empty;

    public int DurationSeconds { get; set; }

    public bool VoiceEnabled { get; set; }

    public int RepeatCount { get; set; }

    /// <summary>
    /// Stays null when the JSON has no scheduled_at field.
    /// </summary>
    public DateTimeOffset? ScheduledAt { get; set; }
}
