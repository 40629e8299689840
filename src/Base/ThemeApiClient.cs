using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using IxveVio.Models;

namespace IxveVio.Base;

public sealed class ThemeApiClient : IDisposable
{
    private readonly HttpClient _client;
    private readonly string _baseUrl;
    private readonly string? _alternateBaseUrl;

    private ThemeApiClient(HttpClient client, string baseUrl, string? alternateBaseUrl)
    {
        _client = client;
        _baseUrl = baseUrl;
        _alternateBaseUrl = alternateBaseUrl;
    }

    public static bool TryCreate(IThemeApiSettings settings, out ThemeApiClient client)
    {
        var serverUrl = SyncApiThemesUrl.ResolveServerUrl(settings.ApiUrl);
        var (primary, alternate) = SyncApiThemesUrl.BuildThemesBases(serverUrl);
        client = new ThemeApiClient(CreateAnonymousHttpClient(), primary, alternate);
        return true;
    }

    public async Task<IReadOnlyList<ThemeVersionInfo>> GetThemesAsync(CancellationToken cancellationToken = default)
    {
        var response = await SendWithFallbackAsync(
            baseUrl => _client.PostAsJsonAsync(baseUrl + "getversions", new { }, JsonOptions, cancellationToken),
            "Themes laden",
            cancellationToken);
        try
        {
            return await response.Content.ReadFromJsonAsync<List<ThemeVersionInfo>>(JsonOptions, cancellationToken)
                   ?? new List<ThemeVersionInfo>();
        }
        finally
        {
            response.Dispose();
        }
    }

    public async Task<ThemeDownloadResponse> DownloadAsync(string themeId, string? version = null, CancellationToken cancellationToken = default)
    {
        var response = await SendWithFallbackAsync(
            baseUrl => _client.PostAsJsonAsync(
                baseUrl + "download",
                new { themeId, version },
                JsonOptions,
                cancellationToken),
            "Theme herunterladen",
            cancellationToken);
        try
        {
            return await response.Content.ReadFromJsonAsync<ThemeDownloadResponse>(JsonOptions, cancellationToken)
                   ?? throw new InvalidOperationException("Ungültige Theme-Antwort.");
        }
        finally
        {
            response.Dispose();
        }
    }

    public void Dispose() => _client.Dispose();

    private static HttpClient CreateAnonymousHttpClient() =>
        new(new SocketsHttpHandler
        {
            AutomaticDecompression = DecompressionMethods.All
        })
        {
            Timeout = TimeSpan.FromSeconds(30)
        };

    private async Task<HttpResponseMessage> SendWithFallbackAsync(
        Func<string, Task<HttpResponseMessage>> send,
        string operation,
        CancellationToken cancellationToken)
    {
        var response = await send(_baseUrl);
        var shouldFallback = _alternateBaseUrl != null
                             && !string.Equals(_baseUrl, _alternateBaseUrl, StringComparison.OrdinalIgnoreCase)
                             && response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.BadGateway
                                 or HttpStatusCode.ServiceUnavailable;

        if (shouldFallback)
        {
            response.Dispose();
            var alternateResponse = await send(_alternateBaseUrl!);
            await EnsureSuccessAsync(alternateResponse, operation);
            return alternateResponse;
        }

        await EnsureSuccessAsync(response, operation);
        return response;
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage response, string operation)
    {
        if (response.IsSuccessStatusCode)
            return;

        var body = await response.Content.ReadAsStringAsync();
        var status = (int)response.StatusCode;
        var uri = response.RequestMessage?.RequestUri?.ToString() ?? string.Empty;
        response.Dispose();
        throw new HttpRequestException($"{operation} fehlgeschlagen ({status}) [{uri}]: {body}".Trim());
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };
}
