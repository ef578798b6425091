namespace SmartClassroom.Display.Services;

public sealed class AppSettings
{
    public string ServerUrl { get; set; } = string.Empty;

    // On by default: the program is meant to keep receiving calls and assignments in the tray.
    public bool CloseToTray { get; set; } = true;

    public bool StartWithWindows { get; set; }

    public bool StartMinimized { get; set; }
}
