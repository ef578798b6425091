/*
 * Round-trips AppSettings through SettingsService in a temporary folder per test and checks the
 * defaults when no file exists; Dispose deletes the folder.
 */
using SmartClassroom.Display.Services;

namespace SmartClassroom.Display.Tests;

public sealed class SettingsServiceTests : IDisposable
{
    /// <summary>
    /// A GUID folder name keeps parallel test runs from sharing a file.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_folder))
        {
            Directory.Delete(_folder, recursive: true);
        }
    }

    [Fact]
    public void SavedSettingsComeBackAndNoFileGivesDefaults()
    {
        // The Display subfolder does not exist yet, so Save has to create it.
        var path = Path.Combine(_folder, "Display", "settings.json");
        var defaults = new SettingsService(path).Load();
        Assert.Equal(string.Empty, defaults.ServerUrl);
        Assert.True(defaults.CloseToTray);
        Assert.False(defaults.StartWithWindows);
        Assert.False(defaults.StartMinimized);

        // On Windows this Save also sets the current user's Run value, which lies outside the
        // temporary folder.
        new SettingsService(path).Save(new AppSettings
        {
            ServerUrl = "https://school.example",
            CloseToTray = false,
            StartWithWindows = true,
            StartMinimized = true,
        });

        var loaded = new SettingsService(path).Load();
        Assert.Equal("https://school.example", loaded.ServerUrl);
        Assert.False(loaded.CloseToTray);
        Assert.True(loaded.StartWithWindows);
        Assert.True(loaded.StartMinimized);
    }
}
