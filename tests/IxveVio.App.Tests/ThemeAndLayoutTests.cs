/*
 * Tests theme switching through MainViewModel and the ThemeManager singleton, plus the compact and
 * narrow layouts, back navigation and toasts. Theme checks read the effective background brush
 * from application resources, so they see whichever theme dictionary is merged at that moment.
 * Theme tests start from TestHome.Fresh with empty settings. They end with
 * ThemeManager.Instance.Initialize, so the next test does not inherit the theme applied here.
 * Layout tests use the shared server fixture to get a connected, logged-in view model and show
 * MainView in a headless window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Avalonia.Styling;
using IxveVio.Base;
using IxveVio.Helper;
using IxveVio.Models;
using IxveVio.ViewModels;
using IxveVio.Views;
using Xunit;

namespace IxveVio.Tests;

[Collection("server")]
public class ThemeAndLayoutTests
{
    private readonly SyncServerFixture _server;

    public ThemeAndLayoutTests(SyncServerFixture server) => _server = server;

    /// <summary>
    /// Resolves AppBackgroundBrush through the application's resources rather than a fixed
    /// dictionary, so the result follows the applied theme; the cast assumes the theme defines it
    /// as a solid colour brush.
    /// </summary>
    private static Color Background()
    {
        Application.Current!.TryGetResource("AppBackgroundBrush", null, out var brush);
        return ((ISolidColorBrush)brush!).Color;
    }

    [AvaloniaFact]
    public async Task A_picked_theme_recolours_at_once_and_is_applied_again_after_a_restart()
    {
        TestHome.Fresh();
        var vm = new MainViewModel();
        vm.SelectedTheme = vm.Themes.Single(t => t.Title == "Modern Dark");
        // The colour must change as soon as SelectedTheme is set, with no restart.
        Assert.Equal(Color.Parse("#0F172A"), Background());
        Assert.Equal(ThemeVariant.Dark, Application.Current!.RequestedThemeVariant);
        Assert.Equal("modern-dark", AppSettingsStore.Load().ThemeId);

        // From here the test acts out a restart: after Initialize the current theme is expected to
        // be tech-corporate, and only SyncAndReloadAsync brings back the stored modern-dark.
        AppSettingsStore.Update(s => s.ApiUrl = _server.Url);
        ThemeManager.Instance.Initialize();
        Assert.Equal("tech-corporate", ThemeManager.Instance.Current!.Id);
        await ThemeManager.Instance.SyncAndReloadAsync();

        Assert.Equal("modern-dark", ThemeManager.Instance.Current!.Id);
        // A new view model must preselect the theme that is current.
        Assert.Equal("modern-dark", new MainViewModel().SelectedTheme!.Id);
        ThemeManager.Instance.Initialize();
    }

    [AvaloniaFact]
    public async Task Updating_themes_downloads_the_server_theme_which_can_then_be_applied()
    {
        TestHome.Fresh();
        AppSettingsStore.Update(s => s.ApiUrl = _server.Url);
        // With a fresh home only local themes are loaded, so the server theme is not listed before
        // the update command.
        ThemeManager.Instance.ReloadRemoteThemes();
        var vm = new MainViewModel();
        Assert.DoesNotContain(vm.Themes, t => t.Id == "ocean-blue");

        // The update is expected to download the theme file into the user themes directory and to
        // add it to the catalog file.
        await vm.ThemesAktualisierenCommand.ExecuteAsync(null);

        var theme = Assert.Single(vm.Themes, t => t.Id == "ocean-blue");
        Assert.Equal(("Ocean Blue (Server)", ThemeVariant.Light, true), (theme.Title, theme.Variant, theme.IsUserTheme));
        Assert.True(File.Exists(Path.Combine(ThemePaths.UserThemesDirectory, "ocean-blue.axaml")));
        Assert.Contains("ocean-blue", File.ReadAllText(ThemePaths.CatalogFile));
        vm.SelectedTheme = theme;
        Assert.Equal(Color.Parse("#E8F6F8"), Background());
        ThemeManager.Instance.Initialize();
    }

    [AvaloniaFact]
    public void User_themes_without_metadata_are_named_after_their_file_and_unknown_ids_fall_back_to_the_default()
    {
        TestHome.Fresh();
        Directory.CreateDirectory(ThemePaths.UserThemesDirectory);
        // A bare resource dictionary that defines only the background brush, with no theme
        // metadata keys.
        File.WriteAllText(Path.Combine(ThemePaths.UserThemesDirectory, "schlicht.axaml"),
            "<ResourceDictionary xmlns=\"https://github.com/avaloniaui\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\">"
            + "<SolidColorBrush x:Key=\"AppBackgroundBrush\" Color=\"#123456\" /></ResourceDictionary>");

        ThemeManager.Instance.ReloadRemoteThemes();

        var theme = ThemeManager.Instance.Themes.Single(t => t.Id == "schlicht");
        // Without metadata the title is the file name without extension, the variant is expected
        // to be Dark, and it counts as a user theme.
        Assert.Equal(("schlicht", ThemeVariant.Dark, true), (theme.Title, theme.Variant, theme.IsUserTheme));
        Assert.True(ThemeManager.Instance.ApplyTheme("schlicht", persist: false));
        Assert.Equal(Color.Parse("#123456"), Background());
        // An unknown id still reports success but falls back to DefaultThemeId.
        Assert.True(ThemeManager.Instance.ApplyTheme("gibt-es-nicht", persist: false));
        Assert.Equal(ThemeManager.DefaultThemeId, ThemeManager.Instance.Current!.Id);
        // Exactly one merged dictionary carries a ThemeId key after two applies, so each apply
        // replaces the previous theme dictionary instead of stacking it.
        Assert.Equal(1, Application.Current!.Resources.MergedDictionaries.Count(d => d.TryGetResource("ThemeId", null, out _)));
    }

    [AvaloniaFact]
    public async Task On_Android_a_tap_opens_the_order_back_closes_overlays_first_and_the_pull_holds_the_devices_orders()
    {
        var vm = await Ui.ConnectedViewModel(_server.Url);
        // Set before the view is built, so the view model reports compact layout even in a
        // 1200-wide window.
        ServiceLocator.IsAndroid = true;
        vm.OpenServerSettingsCommand.Execute(null);
        (vm.GeraetId, vm.GeraetName) = ("gr-tablet-1", "Tablet Service 1");
        await vm.RegisterGeraetCommand.ExecuteAsync(null);
        vm.CloseServerSettingsCommand.Execute(null);
        await Ui.LogInAsync(vm);
        Assert.Contains(vm.Auftraege, a => a.Nummer == "AO-1001");
        Assert.All(vm.Auftraege, a => Assert.Equal("gr-tablet-1", a.GeraetId));

        var view = new MainView { DataContext = vm };
        var window = new Window { Width = 1200, Height = 800, Content = view };
        window.Show();
        Assert.True(vm.IsCompact);
        var list = view.FindControl<ListBox>("AndroidAuftragList")!;
        // Runs twice to show that the same item can be tapped again after the back sequence.
        for (var tap = 0; tap < 2; tap++)
        {
            list.SelectedItem = vm.Auftraege[0];
            // The list drops its selection right after a tap, so tapping the same item again is
            // seen as a new selection.
            Assert.Null(list.SelectedItem);
            Assert.Equal((vm.Auftraege[0], true, false), (vm.SelectedAuftrag, vm.IsDetailPaneVisible, vm.IsListPaneVisible));

            // Server settings open first, then the signature overlay on top; back must close them
            // newest first, then close the detail and return to the list.
            vm.OpenServerSettingsCommand.Execute(null);
            vm.UnterschriftErfassenCommand.Execute(null);
            Assert.True(vm.TryHandleBack());
            Assert.Equal((false, true), (vm.IsSignatureVisible, vm.IsServerSettingsVisible));
            Assert.True(vm.TryHandleBack());
            Assert.Equal((false, true), (vm.IsServerSettingsVisible, vm.IsDetailOpen));
            Assert.True(vm.TryHandleBack());
            Assert.True(vm.IsListPaneVisible);
            Assert.False(vm.IsDetailPaneVisible);
        }

        // With nothing left to close, back is not handled and returns false.
        Assert.False(vm.TryHandleBack());
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_narrow_desktop_window_shows_one_pane_and_toasts_hide_themselves()
    {
        var vm = await Ui.ConnectedViewModel(_server.Url);
        await Ui.LogInAsync(vm);
        var window = new Window { Width = 1200, Height = 800, Content = new MainView { DataContext = vm } };
        window.Show();
        Assert.False(vm.IsCompact);
        Assert.True(vm.IsListPaneVisible && vm.IsDetailPaneVisible);
        vm.SelectedAuftrag = vm.Auftraege[0];

        // At 600 wide the desktop layout falls back to one pane: the selection is cleared and only
        // the list shows.
        vm.UpdateViewport(600, 800);
        Assert.Equal((true, false, null), (vm.IsListPaneVisible, vm.IsDetailPaneVisible, vm.SelectedAuftrag));
        // Selecting an order in the narrow layout swaps the list for the detail, and back reverses
        // it.
        vm.SelectedAuftrag = vm.Auftraege[0];
        Assert.Equal((false, true), (vm.IsListPaneVisible, vm.IsDetailPaneVisible));
        Assert.True(vm.TryHandleBack());
        Assert.Equal((true, false, null), (vm.IsListPaneVisible, vm.IsDetailPaneVisible, vm.SelectedAuftrag));

        // ShowToast is a static hook the view model is expected to have set; the message and
        // visibility flag appear at once.
        ServiceLocator.ShowToast!("Hallo");
        Assert.Equal(("Hallo", true), (vm.ToastMessage, vm.IsToastVisible));
        // The toast must hide itself within eight seconds.
        await Ui.WaitFor(() => !vm.IsToastVisible, seconds: 8);
        window.Close();
    }
}
