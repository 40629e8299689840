using Avalonia.Styling;

namespace IxveVio.Models;

/// <summary>Everything the app keeps in ~/.dragon/settings.json.</summary>
public class AppSettings
{
    public string ApiUrl { get; set; } = "";
    public string ApiUsername { get; set; } = "";
    public string ApiPassword { get; set; } = "";
    public string? ThemeId { get; set; }
    public bool IsAccountRegistered { get; set; }
    public string? RegisteredUsername { get; set; }
    public bool BiometricEnabled { get; set; }
    public DateTime? FieldDataLastSyncUtc { get; set; }
    public string? GeraetId { get; set; }
    public string? GeraetName { get; set; }
    public DateTime? GeraetRegisteredUtc { get; set; }
}

public interface IThemeApiSettings
{
    string ApiUrl { get; }
    string ApiUsername { get; }
    string ApiPassword { get; }
}

public record AppThemeDefinition(string Id, string Title, string Source, ThemeVariant Variant, bool IsUserTheme = false);

public class ThemeVersionInfo
{
    public string ThemeId { get; set; } = "";
    public string Version { get; set; } = "";
}

public class ThemeDownloadResponse
{
    public string ThemeId { get; set; } = "";
    public string Version { get; set; } = "";
    public string Content { get; set; } = "";
}
