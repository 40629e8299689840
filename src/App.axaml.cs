using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using IxveVio.Base;
using IxveVio.Themes;
using IxveVio.ViewModels;
using IxveVio.Views;

namespace IxveVio;

public partial class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
        // The dragon styles come after FluentTheme so they win over its defaults.
        var dragon = new Styles();
        AvaloniaResources.PopulateDragonTheme(null!, dragon);
        Styles.Add(dragon);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        ThemeManager.Instance.Initialize();

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new Window
            {
                Title = "IxveVio – Außendienst",
                Width = 1200,
                Height = 800,
                Content = new MainView { DataContext = new MainViewModel() }
            };
        }

        // Loads the server's themes in the background and then applies the saved theme.
        _ = ThemeManager.Instance.SyncAndReloadAsync();
        base.OnFrameworkInitializationCompleted();
    }
}
