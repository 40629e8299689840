/*
 * Drives MainViewModel and AuthService through login, registration, reset and URL normalising,
 * then checks field sync against a running server. Each login UI test starts from
 * TestHome.Fresh(), and its first assertions rely on no account being registered yet. The
 * SyncTests share one server through the "server" collection fixture and check full and
 * incremental pulls, the offline outbox, loading devices late, a non-JSON answer, and the status
 * tooltips. The user-facing German messages are compared exactly, so changing any of that text
 * breaks these tests.
 */
using System.Net;
using Avalonia.Headless.XUnit;
using IxveVio.Base;
using IxveVio.Helper;
using IxveVio.Models;
using IxveVio.Services;
using IxveVio.ViewModels;
using Xunit;

namespace IxveVio.Tests;

public class LoginTests
{
    [AvaloniaFact]
    public void Password_login_refuses_empty_and_wrong_input_then_registers_the_account()
    {
        TestHome.Fresh();
        var vm = new MainViewModel();
        var login = vm.Login;

        // Only the username is filled in, so the first attempt must fail with the missing-input
        // message. The next attempt uses the password "Demo" and must be refused, which shows the
        // password is compared with its case.
        login.Username = "demo";
        login.LoginCommand.Execute(null);
        Assert.Equal("Bitte Benutzername und Passwort eingeben.", login.ErrorMessage);

        login.Password = "Demo";
        login.LoginCommand.Execute(null);
        Assert.Equal("Benutzername oder Passwort ist falsch.", login.ErrorMessage);
        Assert.False(vm.IsAppVisible);

        // The username, with spaces and different case, is accepted and stored trimmed as "Demo".
        // Since EnableBiometrics was never set, the registration leaves biometrics off.
        login.Username = "  Demo ";
        login.Password = "demo";
        login.LoginCommand.Execute(null);
        Assert.True(vm.IsAppVisible);
        Assert.Equal("Demo", vm.Mitarbeiter);
        Assert.Equal("Demo", AuthService.RegisteredUsername);
        Assert.False(AuthService.IsBiometricEnabled());
    }

    [AvaloniaFact]
    public async Task Biometric_login_uses_the_platform_prompt_and_the_registered_user()
    {
        TestHome.Fresh();
        var recognised = false;
        // The delegate reads the captured local recognised on every call, so setting it later
        // changes the prompt's answer without registering again.
        ServiceLocator.BiometricPrompt = _ => Task.FromResult(recognised);
        var first = new MainViewModel();
        // The platform offers biometrics, but biometric login stays unusable until an account has
        // been registered with EnableBiometrics.
        Assert.True(first.Login.IsBiometricAvailable);
        Assert.False(first.Login.CanUseBiometricLogin);
        first.Login.Username = "demo";
        first.Login.Password = "demo";
        first.Login.EnableBiometrics = true;
        first.Login.LoginCommand.Execute(null);

        // A second view model sees the registration made through the first one, so the
        // registration outlives a single view model.
        var vm = new MainViewModel();
        Assert.True(vm.Login.CanUseBiometricLogin);
        await vm.Login.BiometricLoginCommand.ExecuteAsync(null);
        Assert.Equal("Biometrische Anmeldung fehlgeschlagen.", vm.Login.ErrorMessage);
        Assert.False(vm.IsAppVisible);

        recognised = true;
        await vm.Login.BiometricLoginCommand.ExecuteAsync(null);
        Assert.True(vm.IsAppVisible);
        // The employee name comes from the registered username, because the biometric path takes
        // no typed name.
        Assert.Equal("demo", vm.Mitarbeiter);
    }

    [AvaloniaFact]
    public void Reset_clears_the_registration_and_the_fields()
    {
        TestHome.Fresh();
        ServiceLocator.BiometricPrompt = _ => Task.FromResult(true);
        AuthService.RegisterAccount("demo", enableBiometric: true);
        var login = new MainViewModel().Login;
        login.Username = "demo";
        Assert.True(login.CanUseBiometricLogin);

        // A reset must remove both the stored account and the biometric option, and it must also
        // empty the typed username.
        login.ResetAccountCommand.Execute(null);

        Assert.False(AuthService.IsAccountRegistered());
        Assert.Null(AuthService.RegisteredUsername);
        Assert.False(login.CanUseBiometricLogin);
        Assert.Equal("", login.Username);
    }

    [Fact]
    public void AuthService_trims_and_ignores_case_of_the_user_only()
    {
        // The user is trimmed and compared without case, but the password is not trimmed. The PIN
        // must match exactly, with no padding and at full length.
        Assert.True(AuthService.ValidateCredentials(" DEMO ", "demo"));
        Assert.False(AuthService.ValidateCredentials("demo", "demo "));
        Assert.False(AuthService.ValidateCredentials("demox", "demo"));
        Assert.True(AuthService.ValidatePin("0000"));
        Assert.False(AuthService.ValidatePin(" 0000"));
        Assert.False(AuthService.ValidatePin("0"));
    }

    [Fact]
    public void SyncApiThemesUrl_normalises_and_picks_the_theme_prefix_by_host()
    {
        // A blank setting falls back to DefaultServerUrl. Surrounding spaces and trailing /api or
        // /api/api/Themes/ parts are cut back to scheme and host.
        Assert.Equal(SyncApiThemesUrl.DefaultServerUrl, SyncApiThemesUrl.ResolveServerUrl("  "));
        Assert.Equal("https://host.example", SyncApiThemesUrl.NormalizeServerUrl(" https://host.example/api/api/Themes/ "));
        Assert.Equal("http://localhost:5080", SyncApiThemesUrl.NormalizeServerUrl("http://localhost:5080/api"));

        // For this loopback address the single /api/Themes/ prefix comes first and the doubled one
        // is the fallback. For host.example the order is reversed.
        var (primary, alternate) = SyncApiThemesUrl.BuildThemesBases("http://127.0.0.1:5080/");
        Assert.Equal("http://127.0.0.1:5080/api/Themes/", primary);
        Assert.Equal("http://127.0.0.1:5080/api/api/Themes/", alternate);
        (primary, alternate) = SyncApiThemesUrl.BuildThemesBases("https://host.example");
        Assert.Equal("https://host.example/api/api/Themes/", primary);
        Assert.Equal("https://host.example/api/Themes/", alternate);
    }
}

[Collection("server")]
public class SyncTests
{
    private readonly SyncServerFixture _server;

    public SyncTests(SyncServerFixture server) => _server = server;

    [AvaloniaFact]
    public async Task Login_pulls_everything_and_the_next_sync_only_what_changed()
    {
        var vm = await Ui.ConnectedViewModel(_server.Url);
        await Ui.LogInAsync(vm);
        Assert.Contains(vm.Auftraege, a => a.Nummer == "AO-1001" && a.Kunde == "Bäckerei Hansen");
        Assert.Equal(FieldSyncStatus.Synced, vm.SyncStatus);
        Assert.Equal("Daten synchronisiert", vm.SyncStatusToolTip);

        // Nine hex characters of a new Guid give an id that will not clash with customers made by
        // other runs against the shared server.
        var id = "ku-" + Guid.NewGuid().ToString("N")[..9];
        await _server.CallAsync(HttpMethod.Post, "kunden", new { id, name = "Neu vom Server", strasse = "", plz = "", ort = "" });
        await vm.SyncCommand.ExecuteAsync(null);

        Assert.Contains(vm.Kunden, k => k.Id == id);
        Assert.Contains(vm.Auftraege, a => a.Nummer == "AO-1001");
        // The log must show that the second sync asked only for changes since the last pull, not
        // for everything again.
        Assert.Contains("Inkrementeller Pull seit", File.ReadAllText(FieldSyncLog.LogFile));
    }

    [AvaloniaFact]
    public async Task A_change_made_while_the_server_is_unreachable_waits_in_the_outbox_until_the_next_sync()
    {
        var vm = await Ui.ConnectedViewModel(_server.Url);
        await Ui.LogInAsync(vm);
        // Pointing the app at an unreachable URL makes the next save fail to upload, so it stays
        // queued locally.
        await Ui.SaveUrl(vm, SyncServerFixture.DeadUrl);

        vm.KundeName = "Offline GmbH " + Guid.NewGuid().ToString("N")[..6];
        await vm.AnlegenKundeCommand.ExecuteAsync(null);
        Assert.Contains("lokal gespeichert", vm.ToastMessage);
        var kunde = Assert.Single(vm.Kunden, k => k.Name.StartsWith("Offline GmbH"));
        // The pending status is set after the command returns, so the test polls for it instead of
        // asserting at once.
        await Ui.WaitFor(() => vm.SyncStatus == FieldSyncStatus.Pending);
        Assert.Equal("1 Änderung wartet auf Upload zum Server.", vm.SyncStatusToolTip);

        await Ui.SaveUrl(vm, _server.Url);
        await vm.SyncCommand.ExecuteAsync(null);

        Assert.Equal(FieldSyncStatus.Synced, vm.SyncStatus);
        Assert.Contains(vm.Kunden, k => k.Id == kunde.Id);
        // A pull with no filters returns every customer, which proves the queued customer reached
        // the server after the later sync.
        var pull = await _server.CallAsync(HttpMethod.Post, "pull", new { });
        Assert.Contains(pull.GetProperty("kunden").EnumerateArray(), k => k.GetProperty("id").GetString() == kunde.Id);
    }

    [AvaloniaFact]
    public async Task A_sync_after_a_login_without_server_loads_the_devices()
    {
        var url = SyncServerFixture.DeadUrl;
        var vm = await Ui.ConnectedViewModel(url);
        await Ui.LogInAsync(vm);
        Assert.Empty(vm.Geraete);

        // The server is started on the dead URL's port only after the login, so device loading
        // must happen again on the next sync.
        using var server = SyncServerFixture.OnPort(new Uri(url).Port);
        await vm.SyncCommand.ExecuteAsync(null);
        Assert.Contains(vm.Geraete, g => g.Id == "gr-tablet-2");
    }

    [AvaloniaFact]
    public async Task A_server_that_answers_with_a_web_page_gives_a_message()
    {
        var url = SyncServerFixture.DeadUrl + "/";
        using var portal = new HttpListener();
        portal.Prefixes.Add(url);
        portal.Start();
        // This background task answers one request with an HTML page, and that page must produce
        // the wrong-URL message rather than a crash.
        _ = Task.Run(async () =>
        {
            var context = await portal.GetContextAsync();
            context.Response.ContentType = "text/html";
            await context.Response.OutputStream.WriteAsync("<html><body>Portal</body></html>"u8.ToArray());
            context.Response.Close();
        });

        var vm = await Ui.ConnectedViewModel(url);
        Assert.Equal("Unerwartete Antwort vom Server – Server-URL prüfen.", vm.ToastMessage);
    }

    [AvaloniaFact]
    public async Task Sync_status_shows_a_wrong_server_login_and_a_missing_url()
    {
        // The wrong server password must show as Error, and the tooltip must point to the
        // field-sync.log file.
        var vm = await Ui.ConnectedViewModel(_server.Url, password: "falsch");
        await vm.SyncCommand.ExecuteAsync(null);
        Assert.Equal(FieldSyncStatus.Error, vm.SyncStatus);
        Assert.StartsWith("Anmeldung am Server fehlgeschlagen", vm.SyncStatusToolTip);
        Assert.Contains("field-sync.log", vm.SyncStatusToolTip);

        // With no URL the status becomes Offline rather than Error.
        await Ui.SaveUrl(vm, "");
        await vm.SyncCommand.ExecuteAsync(null);
        Assert.Equal(FieldSyncStatus.Offline, vm.SyncStatus);
    }
}
