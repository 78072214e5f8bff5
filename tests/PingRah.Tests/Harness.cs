/*
 * Builds the test server, the API client, the session and DNS services and each view model the
 * same way for every test. The state folder, the server's store and the netsh log all belong to
 * one harness. Tests are serialized for the whole assembly because PATH, NETSH_LOG and NETSH_FAIL
 * apply to the whole process.
 */
using AlbeZo.Windows.Services;
using AlbeZo.Windows.ViewModels;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using NitroApi;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace PingRah.Tests;

/// <summary>
/// The program's services joined as App.OnStartup joins them, against the stand-in server on a
/// free loopback port, with temporary state folders and stubs/netsh first on PATH.
/// </summary>
public sealed class Harness : IAsyncDisposable
{
    public const string Phone = "09121234567";

    /// <summary>
    /// Walks up from the build output to the folder that holds PingRah.slnx, which serves as the
    /// root for stubs and the window XAML.
    /// </summary>
    static Harness()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "PingRah.slnx")))
        {
            root = root.Parent!;
        }

        Root = root.FullName;
        // Prepending stubs means a netsh found there wins the PATH search for the rest of the
        // process.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    private Harness(WebApplication server)
    {
        Server = server;
        // The store comes from the server's own services, so SetPlan changes what the API returns.
        Store = server.Services.GetRequiredService<NitroStore>();
        // Read after the server has started, so the address carries the port actually bound for
        // the :0 request.
        Config = new AppConfig { ApiBaseUrl = server.Urls.First() };
        Api = new NitroApiClient(Config);
        Sessions = new SessionStore(StateDir);
        Dns = new WindowsDnsAdapterService(StateDir);
        // StateDir is already set here because property initializers run before the constructor
        // body.
        Environment.SetEnvironmentVariable("NETSH_LOG", Path.Combine(StateDir, "netsh.log"));
        Environment.SetEnvironmentVariable("NETSH_FAIL", null);
    }

    public static string Root { get; }

    public WebApplication Server { get; }
    public NitroStore Store { get; }
    public string StateDir { get; } = Directory.CreateTempSubdirectory("pingrah-").FullName;
    public AppConfig Config { get; }
    public NitroApiClient Api { get; }
    public SessionStore Sessions { get; }
    public WindowsDnsAdapterService Dns { get; }
    public List<string> Opened { get; } = [];

    /// <summary>
    /// Read fresh on every access; it returns an empty array until the first netsh call writes the
    /// log.
    /// </summary>
    public string[] NetshLines =>
        File.Exists(Path.Combine(StateDir, "netsh.log")) ? File.ReadAllLines(Path.Combine(StateDir, "netsh.log")) : [];

    public static async Task<Harness> StartAsync()
    {
        // Port 0 lets the OS pick a free port, and ClientIp fixes the address the server reports,
        // which the startup test expects.
        var server = NitroApiServer.Build([
            "--urls=http://127.0.0.1:0",
            $"--contentRoot={AppContext.BaseDirectory}",
            "--ClientIp=203.0.113.10",
            "--Logging:LogLevel:Default=Warning"]);
        await server.StartAsync();
        return new Harness(server);
    }

    /// <summary>
    /// Every view model shares the harness's services and folder, so a new one acts as a restart;
    /// the opener records each URL and reports success.
    /// </summary>
    public MainViewModel NewViewModel() =>
        new(Api, Sessions, Dns, new PingService(Api), Config, url => { Opened.Add(url); return true; }, StateDir);

    /// <summary>
    /// When planId is null no plan is set, so the signed-in user has none; days only matters when a
    /// plan is given.
    /// </summary>
    public async Task<MainViewModel> SignedInAsync(string? planId = null, double days = 10.5)
    {
        if (planId is not null)
        {
            Store.SetPlan(Phone, planId, DateTime.UtcNow.AddDays(days));
        }

        var vm = NewViewModel();
        vm.PhoneInput = Phone;
        await vm.RequestOtpAsync();
        vm.OtpCodeInput = vm.OtpHint!;
        await vm.VerifyOtpAsync();
        return vm;
    }

    /// <summary>
    /// Clears the failure switch, stops the server, then deletes the state folder together with the
    /// netsh log inside it.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Environment.SetEnvironmentVariable("NETSH_FAIL", null);
        await Server.DisposeAsync();
        Directory.Delete(StateDir, true);
    }
}
