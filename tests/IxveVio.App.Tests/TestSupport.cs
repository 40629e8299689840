using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;
using IxveVio;
using IxveVio.Base;
using IxveVio.Helper;
using IxveVio.ViewModels;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(IxveVio.Tests.TestAppBuilder))]
// Settings live under HOME and the platform hooks are static, so tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxveVio.Tests;

public static class TestAppBuilder
{
    public static AppBuilder BuildAvaloniaApp()
    {
        TestHome.Fresh();
        return AppBuilder.Configure<IxveVio.App>()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
    }
}

/// <summary>Points HOME at a new empty folder, so settings, database and themes start empty.</summary>
public static class TestHome
{
    public static string Fresh()
    {
        var home = Path.Combine(Path.GetTempPath(), "ixvevio-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(home);
        Environment.SetEnvironmentVariable("HOME", home);
        ServiceLocator.IsAndroid = false;
        ServiceLocator.BiometricPrompt = null;
        ServiceLocator.ShowToast = null;
        return home;
    }
}

/// <summary>Runs stubs/SyncServer on a free loopback port for the whole test run.</summary>
public sealed class SyncServerFixture : IDisposable
{
    private readonly Process _process;

    public SyncServerFixture()
        : this(FreePort())
    {
    }

    private SyncServerFixture(int port)
    {
        Port = port;
        Url = "http://127.0.0.1:" + port;
        var root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "stubs", "SyncServer")))
            root = Path.GetDirectoryName(root)!;

        _process = Process.Start(new ProcessStartInfo("dotnet",
            $"run --project \"{Path.Combine(root, "stubs", "SyncServer")}\" -- --urls {Url}")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true
        })!;
        _process.OutputDataReceived += (_, _) => { };
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();

        using var client = new HttpClient();
        var deadline = DateTime.UtcNow.AddMinutes(3);
        while (true)
        {
            try
            {
                client.GetAsync(Url + "/api/FieldSync/geraete").GetAwaiter().GetResult();
                return;
            }
            catch (HttpRequestException) when (DateTime.UtcNow < deadline && !_process.HasExited)
            {
                Thread.Sleep(250);
            }
        }
    }

    /// <summary>Starts a server of its own on the given port, with fresh seed data.</summary>
    public static SyncServerFixture OnPort(int port) => new(port);

    public string Url { get; }
    public int Port { get; }

    /// <summary>A loopback URL where nothing listens.</summary>
    public static string DeadUrl => "http://127.0.0.1:" + FreePort();

    /// <summary>Calls a field-sync route as another client would.</summary>
    public async Task<JsonElement> CallAsync(HttpMethod method, string route, object? body = null)
    {
        using var client = new HttpClient();
        var request = new HttpRequestMessage(method, Url + "/api/FieldSync/" + route);
        request.Headers.Authorization = new("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("sync:sync")));
        if (body != null)
            request.Content = JsonContent.Create(body);
        var response = await client.SendAsync(request);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    public void Dispose()
    {
        _process.Kill(entireProcessTree: true);
        _process.Dispose();
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

[CollectionDefinition("server")]
public sealed class ServerCollection : ICollectionFixture<SyncServerFixture>;

public static class Ui
{
    /// <summary>Lets the dispatcher run until the condition holds (posted sync-state updates, login sync).</summary>
    public static async Task WaitFor(Func<bool> condition, int seconds = 15)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "Bedingung nicht erreicht.");
            await Task.Delay(20);
            Dispatcher.UIThread.RunJobs();
        }
    }

    /// <summary>A main view model in a fresh HOME, its server settings saved through the panel.</summary>
    public static async Task<MainViewModel> ConnectedViewModel(string url, string password = "sync")
    {
        TestHome.Fresh();
        var vm = new MainViewModel();
        vm.OpenServerSettingsCommand.Execute(null);
        vm.ApiUrl = url;
        vm.ApiUsername = "sync";
        vm.ApiPassword = password;
        await vm.SaveServerSettingsCommand.ExecuteAsync(null);
        vm.CloseServerSettingsCommand.Execute(null);
        return vm;
    }

    /// <summary>Logs in as demo and waits for the login sync, or its failure.</summary>
    public static async Task LogInAsync(MainViewModel vm)
    {
        vm.Login.Username = "demo";
        vm.Login.Password = "demo";
        vm.Login.LoginCommand.Execute(null);
        await WaitFor(() => vm.IsAppVisible && (vm.SyncStatus is Models.FieldSyncStatus.Offline or Models.FieldSyncStatus.Error || vm.Auftraege.Count > 0));
    }

    public static async Task SaveUrl(MainViewModel vm, string url)
    {
        vm.OpenServerSettingsCommand.Execute(null);
        vm.ApiUrl = url;
        await vm.SaveServerSettingsCommand.ExecuteAsync(null);
        vm.CloseServerSettingsCommand.Execute(null);
    }
}
