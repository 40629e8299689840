namespace IxveVio.Base;

public static class ThemePaths
{
    public static string UserThemesDirectory
    {
        get
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (string.IsNullOrWhiteSpace(home))
                home = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(home, ".dragon", "themes");
        }
    }

    public static string CatalogFile => Path.Combine(UserThemesDirectory, "catalog.json");
}
