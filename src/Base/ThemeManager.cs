using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using IxveVio.Models;
using IxveVio.Sync;

namespace IxveVio.Base;

public sealed class ThemeManager
{
    public const string ThemeIdKey = "ThemeId";
    public const string ThemeDisplayNameKey = "ThemeDisplayName";
    public const string ThemeVariantKey = "ThemeVariant";
    public const string DefaultThemeId = "tech-corporate";
    private const string ThemeAvaresPrefix = "avares://IxveVio.App/Themes/";

    private readonly List<AppThemeDefinition> _themes = new();

    private ThemeManager()
    {
        RegisterBuiltInThemes();
    }

    public static ThemeManager Instance { get; } = new();

    public IReadOnlyList<AppThemeDefinition> Themes => _themes;

    public AppThemeDefinition? Current { get; private set; }

    public event EventHandler<AppThemeDefinition>? ThemeChanged;
    public event EventHandler? ThemesReloaded;

    /// <summary>
    /// Applies the preferred theme synchronously. Remote catalog loading stays async so the UI never waits on the API.
    /// </summary>
    public void Initialize()
    {
        try
        {
            if (!ApplyTheme(DefaultThemeId, persist: false, allowFallback: false))
                ApplyTheme("modern-light", persist: false, allowFallback: false);
        }
        catch
        {
            ApplyTheme("modern-light", persist: false, allowFallback: false);
        }
    }

    public void ReloadRemoteThemes()
    {
        _themes.RemoveAll(theme => theme.IsUserTheme);
        // A user theme may have replaced a built-in one of the same id; the built-in comes back first.
        RegisterBuiltInThemes();
        LoadUserThemes();
        ThemesReloaded?.Invoke(this, EventArgs.Empty);
    }

    public async Task SyncAndReloadAsync()
    {
        try
        {
            var settings = ThemeSettingsBridge.FromCurrent();
            await ThemeSyncService.SyncAsync(settings).ConfigureAwait(false);
        }
        catch
        {
        }

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            ReloadRemoteThemes();

            var preferred = ThemeSettingsBridge.ReadThemeId() ?? Current?.Id ?? DefaultThemeId;
            ApplyTheme(preferred, persist: false, allowFallback: true);
        });
    }

    public void Register(AppThemeDefinition theme)
    {
        _themes.RemoveAll(existing => existing.Id == theme.Id);
        _themes.Add(theme);
    }

    public bool ApplyTheme(string? themeId, bool persist = true, bool allowFallback = true)
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            bool applied = false;
            Dispatcher.UIThread.Invoke(() => applied = ApplyTheme(themeId, persist, allowFallback));
            return applied;
        }

        var theme = _themes.FirstOrDefault(candidate => candidate.Id == themeId)
                    ?? _themes.FirstOrDefault(candidate => candidate.Id == DefaultThemeId);
        if (theme is null)
            return false;

        var app = Application.Current;
        if (app is null)
            return false;

        try
        {
            var root = GetRootDictionary(app.Resources);
            RemoveActiveTheme(root);
            AddTheme(root, theme);
            app.RequestedThemeVariant = theme.Variant;
            RefreshApplicationChrome(app);

            Current = theme;
            if (persist)
                SaveThemeId(theme.Id);

            ThemeChanged?.Invoke(this, theme);
            return true;
        }
        catch
        {
            if (!allowFallback || theme.Id == DefaultThemeId)
                return false;

            return ApplyTheme(DefaultThemeId, persist, allowFallback: false);
        }
    }

    private void RegisterBuiltInThemes()
    {
        Register(new AppThemeDefinition("modern-dark", "Modern Dark", ThemeAvaresPrefix + "ModernDark.axaml", ThemeVariant.Dark));
        Register(new AppThemeDefinition("modern-light", "Modern Light", ThemeAvaresPrefix + "ModernLight.axaml", ThemeVariant.Light));
        Register(new AppThemeDefinition(DefaultThemeId, "TECH Corporate", ThemeAvaresPrefix + "TechCorporate.axaml", ThemeVariant.Light));
    }

    private void LoadUserThemes()
    {
        Directory.CreateDirectory(ThemePaths.UserThemesDirectory);

        foreach (var file in Directory.GetFiles(ThemePaths.UserThemesDirectory, "*.axaml"))
        {
            try
            {
                var dictionary = ThemeResourceLoader.Load(file);
                var (themeId, displayName, variantName) = ThemeResourceLoader.ReadMetadata(file);
                if (string.IsNullOrWhiteSpace(themeId) && dictionary is not null &&
                    dictionary.TryGetResource(ThemeIdKey, null, out var id))
                {
                    themeId = id?.ToString();
                }

                if (string.IsNullOrWhiteSpace(themeId))
                    themeId = Path.GetFileNameWithoutExtension(file);

                if (string.IsNullOrWhiteSpace(displayName) && dictionary is not null &&
                    dictionary.TryGetResource(ThemeDisplayNameKey, null, out var name))
                    displayName = name?.ToString();
                displayName ??= Path.GetFileNameWithoutExtension(file);

                var variant = ThemeVariant.Dark;
                if (string.IsNullOrWhiteSpace(variantName) && dictionary is not null &&
                    dictionary.TryGetResource(ThemeVariantKey, null, out var variantValue))
                    variantName = variantValue?.ToString();

                if (string.Equals(variantName, nameof(ThemeVariant.Light), StringComparison.OrdinalIgnoreCase))
                    variant = ThemeVariant.Light;

                Register(new AppThemeDefinition(themeId, displayName, file, variant, true));
            }
            catch
            {
                // Invalid user themes should never prevent the app from starting.
            }
        }
    }

    private static ResourceDictionary GetRootDictionary(IResourceDictionary resources)
    {
        if (resources is ResourceDictionary dictionary)
            return dictionary;

        throw new InvalidOperationException("Application resources must be a ResourceDictionary.");
    }

    private static void RemoveActiveTheme(ResourceDictionary root)
    {
        for (var index = root.MergedDictionaries.Count - 1; index >= 0; index--)
        {
            if (IsThemeDictionary(root.MergedDictionaries[index]))
                root.MergedDictionaries.RemoveAt(index);
        }
    }

    private static bool IsThemeDictionary(IResourceProvider provider)
    {
        if (provider.TryGetResource(ThemeIdKey, null, out var themeId) && themeId is not null)
            return true;

        if (provider is ResourceDictionary dictionary && dictionary.ContainsKey(ThemeIdKey))
            return true;

        return provider.TryGetResource("AppBackgroundBrush", null, out var background) && background is IBrush;
    }

    private static void AddTheme(ResourceDictionary root, AppThemeDefinition theme)
    {
        var dictionary = LoadThemeDictionary(theme)
                         ?? throw new InvalidOperationException($"Theme '{theme.Id}' could not be loaded.");
        root.MergedDictionaries.Add(dictionary);
    }

    private static ResourceDictionary? LoadThemeDictionary(AppThemeDefinition theme)
    {
        if (theme.Source.StartsWith("avares://", StringComparison.Ordinal))
            return AvaloniaXamlLoader.Load(new Uri(theme.Source)) as ResourceDictionary;

        try
        {
            var fileUri = new Uri(Path.GetFullPath(theme.Source), UriKind.Absolute);
            if (AvaloniaXamlLoader.Load(fileUri) is ResourceDictionary dictionary)
                return dictionary;
        }
        catch
        {
            // Fall back to the string parser for older/simple theme files.
        }

        return ThemeResourceLoader.Load(theme.Source);
    }

    private static void RefreshApplicationChrome(Application app)
    {
        if (!app.TryGetResource("AppBackgroundBrush", null, out var background) || background is not IBrush brush)
            return;

        if (app.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop)
            return;

        foreach (var window in desktop.Windows)
            window.Background = brush;
    }

    private static void SaveThemeId(string themeId)
    {
        ThemeSettingsBridge.SaveThemeId(themeId);
    }
}
