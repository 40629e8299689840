using System.Text.Json;
using System.Text.Json.Nodes;
using IxveVio.Models;

namespace IxveVio.Base;

/// <summary>Reads API credentials and theme preferences via <see cref="AppSettingsStore"/>.</summary>
public sealed class ThemeSettingsBridge : IThemeApiSettings
{
    private readonly AppSettings _settings;

    public ThemeSettingsBridge(AppSettings settings) => _settings = settings;

    public static ThemeSettingsBridge FromCurrent() => new(AppSettingsStore.Load());

    public static string? ReadThemeId() => AppSettingsStore.Load().ThemeId;

    public static void SaveThemeId(string themeId)
    {
        AppSettingsStore.Update(settings => settings.ThemeId = themeId);
    }

    public string ApiUrl => _settings.ApiUrl;
    public string ApiUsername => _settings.ApiUsername;
    public string ApiPassword => _settings.ApiPassword;
}
