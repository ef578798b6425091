/*
 * Keeps the display's settings in a JSON file and mirrors StartWithWindows into the current user's
 * Run registry key. Save writes the file first, creating its folder if needed, and only then the
 * registry, so a failed write leaves the registry as it was.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Win32;

namespace SmartClassroom.Display.Services;

public sealed class SettingsService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValueName = "SmartClassroom.Display";
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string _path;

    public SettingsService(string? path = null)
    {
        // Without a path, the file lives at SmartClassroom\Display\settings.json under the roaming
        // AppData folder; tests pass their own path.
        _path = path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "SmartClassroom", "Display", "settings.json");
    }

    public AppSettings Load()
    {
        if (!File.Exists(_path))
        {
            return new AppSettings();
        }

        // A file holding the JSON literal null also yields defaults; malformed JSON throws to the
        // caller.
        return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_path), JsonOptions) ?? new AppSettings();
    }

    public void Save(AppSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        File.WriteAllText(_path, JsonSerializer.Serialize(settings, JsonOptions));
        ApplyStartWithWindows(settings.StartWithWindows);
    }

    // The Run key is the only place StartWithWindows takes effect, so it is written on every save.
    private static void ApplyStartWithWindows(bool enabled)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
        if (enabled)
        {
            // The path is quoted so that a process path with spaces still runs as one command.
            key.SetValue(RunValueName, $"\"{Environment.ProcessPath}\"");
        }
        else
        {
            key.DeleteValue(RunValueName, throwOnMissingValue: false);
        }
    }
}
