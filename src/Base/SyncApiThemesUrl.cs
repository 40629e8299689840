namespace IxveVio.Base;

/// <summary>Löst den Theme-API-Prefix aus den In-App-Verbindungseinstellungen (Sync).</summary>
public static class SyncApiThemesUrl
{
    public const string DefaultServerUrl = "https://sync-server.example";

    public static string ResolveServerUrl(string apiUrl)
    {
        if (!string.IsNullOrWhiteSpace(apiUrl))
            return NormalizeServerUrl(apiUrl);

        return DefaultServerUrl;
    }

    public static (string primary, string alternate) BuildThemesBases(string serverUrl)
    {
        var normalized = NormalizeServerUrl(serverUrl);
        var primaryRoute = UsesSingleApiPrefix(normalized)
            ? "api/Themes/"
            : "api/api/Themes/";
        var primary = normalized + "/" + primaryRoute;
        var alternate = UsesSingleApiPrefix(normalized)
            ? normalized + "/api/api/Themes/"
            : normalized + "/api/Themes/";
        return (primary, alternate);
    }

    public static string NormalizeServerUrl(string apiUrl)
    {
        apiUrl = apiUrl.Trim().TrimEnd('/');

        if (apiUrl.EndsWith("/api/api/Themes", StringComparison.OrdinalIgnoreCase))
            apiUrl = apiUrl[..^"/api/api/Themes".Length];
        if (apiUrl.EndsWith("/api/Themes", StringComparison.OrdinalIgnoreCase))
            apiUrl = apiUrl[..^"/api/Themes".Length];
        if (apiUrl.EndsWith("/api/api", StringComparison.OrdinalIgnoreCase))
            apiUrl = apiUrl[..^"/api/api".Length];
        if (apiUrl.EndsWith("/api", StringComparison.OrdinalIgnoreCase))
            apiUrl = apiUrl[..^"/api".Length];

        return apiUrl.TrimEnd('/');
    }

    public static bool UsesSingleApiPrefix(string serverUrl)
    {
        if (!Uri.TryCreate(serverUrl, UriKind.Absolute, out var uri))
            return false;

        var host = uri.Host;
        return host == "localhost" || host == "127.0.0.1";
    }
}
