/*
 * Shared setup for the Master tests. BuildAsync wires the Master's services into a provider on a
 * new SQLite file, and ConnectAsync registers a node through NodeHub on a fixed connection id.
 * StartMasterAsync runs the built Master DLL as a separate process. HubRecorder is registered as
 * the hub context, so every send and invoke is recorded in memory. CallerContext gives NodeHub the
 * connection id that RegisterNode uses, so tests call BuildAsync first, then ConnectAsync when a
 * node must count as online.
 */
using System.Diagnostics;
using System.Net;
using System.Security.Claims;
using GameCore.Master.Data;
using GameCore.Master.Hubs;
using GameCore.Master.Services;
using GameCore.Shared.Enums;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace GameCore.Tests.Master;

using Node = GameCore.Master.Models.Node;

public static class MasterTestServices
{
    // The Master's services as Program.cs registers them, on a fresh SQLite file.
    public static async Task<ServiceProvider> BuildAsync(HubRecorder? hub = null, string? discordUrl = null)
    {
        var services = new ServiceCollection();
        // The admin password, the licence URL and an optional Discord webhook, which is null
        // unless a test passes one.
        services.AddSingleton<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
            { ["Auth:AdminPassword"] = "pw1", ["License:ServerUrl"] = "http://127.0.0.1:1/verify", ["Discord:WebhookUrl"] = discordUrl }).Build());
        services.AddLogging();
        // Keys live only in memory for this provider.
        services.AddDataProtection().UseEphemeralDataProtectionProvider();
        // The recorder a test passes in is the one it later reads. Without one, a new recorder is
        // used.
        services.AddSingleton<IHubContext<NodeHub>>(hub ?? new HubRecorder());
        // A new file name per provider keeps tests from sharing rows.
        services.AddDbContextFactory<AppDbContext>(o => o.UseSqlite($"Data Source={Path.Combine(Path.GetTempPath(), $"gc-test-{Guid.NewGuid():N}.db")}"));
        services.AddHttpClient();
        services.AddHttpClient<DiscordWebhookService>();
        services.AddSingleton<LogCacheService>();
        services.AddSingleton<DownloadTrackerService>();
        services.AddSingleton<LicensingService>();
        // NodeHub is registered as scoped, so a test can resolve it and set its Context by hand.
        foreach (var type in new[] { typeof(ActivityLogService), typeof(SettingsService), typeof(AuthService), typeof(NodeService), typeof(ServerService),
                     typeof(BucketService), typeof(BucketAccessKeyService), typeof(GitRepoService), typeof(GitAccessTokenService), typeof(NodeHub) })
            services.AddScoped(type);
        var sp = services.BuildServiceProvider();
        await using var db = await sp.GetRequiredService<IDbContextFactory<AppDbContext>>().CreateDbContextAsync();
        // The schema is created straight from the model on the empty file.
        await db.Database.EnsureCreatedAsync();
        return sp;
    }

    // Registers the node through the hub on connection "conn-{id}" (so GetConnectionForNode knows it); returns the hub bound to it.
    public static async Task<(NodeHub Hub, IServiceScope Scope)> ConnectAsync(ServiceProvider sp, Node node)
    {
        // The scope is returned, and the caller disposes it.
        var scope = sp.CreateScope();
        var hub = scope.ServiceProvider.GetRequiredService<NodeHub>();
        hub.Context = new CallerContext($"conn-{node.Id}");
        // The ApiKey must match the node row. The OS and root values are fixed.
        await hub.RegisterNode(node.ApiKey, OperatingSystemType.Linux, "/srv");
        return (hub, scope);
    }

    // The built Master as a process on a temp DB, behind the refusing licence; returns once /login answers.
    public static async Task<(Process Master, HttpClient Http, string LoginPage, string Dir)> StartMasterAsync()
    {
        // The build configuration comes from the test output path. For ".../bin/Debug/net10.0/",
        // trimming and taking the parent gives ".../bin/Debug", whose name is "Debug".
        var configuration = Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/'))!);
        // The Master DLL is taken from the same configuration's output.
        var dll = Path.Combine(TestSupport.RepoRoot(), "GameCore.Master", "bin", configuration, "net10.0", "GameCore.Master.dll");
        // The temp folder is both the working directory and the home of the database file, which
        // the fixture then opens itself.
        var dir = Directory.CreateTempSubdirectory("gc-master-").FullName;
        var url = TestSupport.FreeUrl();
        var master = Process.Start(new ProcessStartInfo("dotnet")
        {
            ArgumentList = { dll, "--urls", url, "--Auth:AdminPassword=pw1", $"--ConnectionStrings:Default=Data Source={dir}/gc.db",
                "--License:ServerUrl=http://127.0.0.1:1/verify" },
            WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true
        })!;
        // Redirects are not followed, so tests read Location headers, and the cookie container
        // keeps the sign-in.
        var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = new CookieContainer() }) { BaseAddress = new Uri(url) };
        string? page = null;
        // The loop tries up to 60 times, waiting 500 ms after each failure. If /login never
        // answers, LoginPage is null.
        for (var i = 0; i < 60 && page == null; i++)
        {
            try { page = await http.GetStringAsync("/login"); } catch (HttpRequestException) { await Task.Delay(500); }
        }
        return (master, http, page!, dir);
    }
}

/// <summary>Stands in for the Master's hub context: records what is sent and invoked; invokes answer with answer(T) or default.</summary>
public sealed class HubRecorder(Func<Type, object?>? answer = null) : IHubContext<NodeHub>, IHubClients, ISingleClientProxy
{
    private readonly List<(string Method, object?[] Args)> _sent = new();
    /// <summary>
    /// Sent returns a copy taken under the lock, so callers can enumerate it while sends continue.
    /// </summary>
    public List<(string Method, object?[] Args)> Sent { get { lock (_sent) return _sent.ToList(); } }
    public readonly List<string> Invoked = new();
    /// <summary>
    /// Every client, group and user selector returns this object, so all messages land in the same
    /// lists whatever the target.
    /// </summary>
    IHubClients IHubContext<NodeHub>.Clients => this;
    IGroupManager IHubContext<NodeHub>.Groups => throw new NotSupportedException();
    public IClientProxy All => this;
    public IClientProxy AllExcept(IReadOnlyList<string> excludedConnectionIds) => this;
    public ISingleClientProxy Client(string connectionId) => this;
    IClientProxy IHubClients<IClientProxy>.Client(string connectionId) => this;
    public IClientProxy Clients(IReadOnlyList<string> connectionIds) => this;
    public IClientProxy Group(string groupName) => this;
    public IClientProxy GroupExcept(string groupName, IReadOnlyList<string> excludedConnectionIds) => this;
    public IClientProxy Groups(IReadOnlyList<string> groupNames) => this;
    public IClientProxy User(string userId) => this;
    public IClientProxy Users(IReadOnlyList<string> userIds) => this;
    public Task SendCoreAsync(string method, object?[] args, CancellationToken cancellationToken = default)
    {
        lock (_sent) _sent.Add((method, args));
        return Task.CompletedTask;
    }
    public Task<T> InvokeCoreAsync<T>(string method, object?[] args, CancellationToken cancellationToken = default)
    {
        // Each argument is written with ToString, so a Guid and a bool give entries like
        // "StopServer {id} False".
        lock (Invoked) Invoked.Add(method + " " + string.Join(" ", args));
        // The answer function picks the result by T. With AnsweringHub, T of bool gives true and T
        // of DirectoryListingDto gives an empty listing; with no function, the default is null or
        // false.
        return Task.FromResult((T)(answer?.Invoke(typeof(T)) ?? default(T))!);
    }
}

/// <summary>
/// Only the connection id is meaningful here: there is no user, and ConnectionAborted never fires.
/// </summary>
public sealed class CallerContext(string connectionId) : HubCallerContext
{
    public override string ConnectionId => connectionId;
    public override string? UserIdentifier => null;
    public override ClaimsPrincipal? User => null;
    public override IDictionary<object, object?> Items { get; } = new Dictionary<object, object?>();
    public override IFeatureCollection Features { get; } = new FeatureCollection();
    public override CancellationToken ConnectionAborted => CancellationToken.None;
    public override void Abort() { }
}
