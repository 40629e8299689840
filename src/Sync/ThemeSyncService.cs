using System.Text.Json;
using IxveVio.Base;
using IxveVio.Models;

namespace IxveVio.Sync;

/// <summary>Downloads new or changed server themes into the user themes folder.</summary>
public static class ThemeSyncService
{
    public static async Task SyncAsync(IThemeApiSettings settings, CancellationToken cancellationToken = default)
    {
        if (!ThemeApiClient.TryCreate(settings, out var client))
            return;

        using (client)
        {
            var themes = await client.GetThemesAsync(cancellationToken).ConfigureAwait(false);
            Directory.CreateDirectory(ThemePaths.UserThemesDirectory);
            var catalog = LoadCatalog();

            foreach (var theme in themes)
            {
                var file = Path.Combine(ThemePaths.UserThemesDirectory, theme.ThemeId + ".axaml");
                if (catalog.TryGetValue(theme.ThemeId, out var version) && version == theme.Version && File.Exists(file))
                    continue;

                var download = await client.DownloadAsync(theme.ThemeId, theme.Version, cancellationToken).ConfigureAwait(false);
                await File.WriteAllTextAsync(file, download.Content, cancellationToken).ConfigureAwait(false);
                catalog[theme.ThemeId] = download.Version;
            }

            await File.WriteAllTextAsync(ThemePaths.CatalogFile, JsonSerializer.Serialize(catalog), cancellationToken).ConfigureAwait(false);
        }
    }

    private static Dictionary<string, string> LoadCatalog()
    {
        try
        {
            return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(ThemePaths.CatalogFile)) ?? new();
        }
        catch
        {
            return new();
        }
    }
}
