using System.Text.Json;
using IxveVio.Models;

namespace IxveVio.Base;

/// <summary>Reads and writes the app settings as JSON in the ~/.dragon folder.</summary>
public static class AppSettingsStore
{
    private static readonly object Gate = new();

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>The ~/.dragon folder that also holds the user themes.</summary>
    public static string DataDirectory => Path.GetDirectoryName(ThemePaths.UserThemesDirectory)!;

    public static string SettingsFile => Path.Combine(DataDirectory, "settings.json");

    /// <summary>A missing or unreadable file gives the defaults.</summary>
    public static AppSettings Load()
    {
        lock (Gate)
        {
            try
            {
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsFile), JsonOptions)
                       ?? new AppSettings();
            }
            catch
            {
                return new AppSettings();
            }
        }
    }

    public static void Update(Action<AppSettings> change)
    {
        lock (Gate)
        {
            var settings = Load();
            change(settings);
            Directory.CreateDirectory(DataDirectory);
            File.WriteAllText(SettingsFile, JsonSerializer.Serialize(settings, JsonOptions));
        }
    }
}
