using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Claims;
using System.Text.RegularExpressions;
using GameCore.Master.Data;
using GameCore.Master.Hubs;
using GameCore.Master.Models;
using GameCore.Master.Services;
using GameCore.Shared.DTOs;
using GameCore.Shared.Enums;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace GameCore.Tests.Master;

using Node = GameCore.Master.Models.Node;

public class MasterCoreTests
{
    // Job 1 against the built Master: sign in at /login, wrong password refused, pages behind sign-in, sign out.
    [Fact]
    public async Task SignIn_RefusesWrongPassword_SignsInAndOut()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "GameCore.sln"))) root = Path.GetDirectoryName(root.TrimEnd('/'))!;
        var configuration = Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/'))!);
        var dll = Path.Combine(root, "002_GameCore", "bin", configuration!, "net10.0", "GameCore.Master.dll");
        var dir = Directory.CreateTempSubdirectory("gc-master-").FullName;
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();

        using var master = Process.Start(new ProcessStartInfo("dotnet")
        {
            ArgumentList = { dll, "--urls", url, "--Auth:AdminPassword=pw1", $"--ConnectionStrings:Default=Data Source={dir}/gc.db",
                "--License:ServerUrl=http://127.0.0.1:1/verify" },
            WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true
        })!;
        try
        {
            using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = new CookieContainer() })
                { BaseAddress = new Uri(url) };
            string? page = null;
            for (var i = 0; i < 60 && page == null; i++)
            {
                try { page = await http.GetStringAsync("/login"); } catch (HttpRequestException) { await Task.Delay(500); }
            }
            var token = Regex.Match(page!, "name=\"__RequestVerificationToken\" value=\"([^\"]+)\"").Groups[1].Value;
            Task<HttpResponseMessage> Post(string path, string password) => http.PostAsync(path, new FormUrlEncodedContent(new Dictionary<string, string>
                { ["__RequestVerificationToken"] = token, ["username"] = "admin", ["password"] = password, ["ReturnUrl"] = "/nodes" }));

            Assert.StartsWith("/login", (await http.GetAsync("/nodes")).Headers.Location!.PathAndQuery);
            Assert.Contains("error=1", (await Post("/login", "wrong")).Headers.Location!.ToString());
            Assert.Equal("/nodes", (await Post("/login", "pw1")).Headers.Location!.ToString());
            Assert.Equal(HttpStatusCode.OK, (await http.GetAsync("/nodes")).StatusCode);
            Assert.Equal("/login", (await Post("/logout", "")).Headers.Location!.ToString());
            Assert.Equal(HttpStatusCode.Redirect, (await http.GetAsync("/nodes")).StatusCode);
        }
        finally
        {
            master.Kill(entireProcessTree: true);
        }
    }

    [Fact]
    public async Task ChangePassword_RefusesWrongCurrentPassword()
    {
        await using var sp = await BuildAsync();
        var auth = sp.GetRequiredService<AuthService>();
        await auth.SeedAdminAsync();

        Assert.False(await auth.ChangePasswordAsync("admin", "not-it", "new-pw"));
        Assert.NotNull(await auth.ValidateCredentialsAsync("admin", "pw1"));
        Assert.True(await auth.ChangePasswordAsync("admin", "pw1", "new-pw"));
        Assert.Null(await auth.ValidateCredentialsAsync("admin", "pw1"));
        Assert.Equal("Admin", (await auth.ValidateCredentialsAsync("admin", "new-pw"))!.Role);
    }

    [Fact]
    public async Task CreateNode_RefusedWhileLicenceUnverified()
    {
        await using var sp = await BuildAsync();
        await sp.GetRequiredService<LicensingService>().VerifyAsync();

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => sp.GetRequiredService<NodeService>().CreateNodeAsync("n1"));
        Assert.Equal("Node limit reached: your licence allows 0 node(s) and 0 are registered.", ex.Message);
    }

    [Fact]
    public async Task BucketAndRepoSlugs_InvalidReservedOrTakenRefused()
    {
        await using var sp = await BuildAsync();
        var (node, user) = await AddNodeAndUserAsync(sp);
        var buckets = sp.GetRequiredService<BucketService>();
        var repos = sp.GetRequiredService<GitRepoService>();

        Assert.Null(await buckets.CreateAsync(node.Id, "x", "Ab"));
        Assert.Null(await buckets.CreateAsync(node.Id, "x", "api"));
        Assert.NotNull(await buckets.CreateAsync(node.Id, "x", "saves-1"));
        Assert.Null(await buckets.CreateAsync(node.Id, "x", "saves-1"));
        Assert.Null(await repos.CreateAsync(node.Id, "x", "git", "", "main", false, user.Id));
        Assert.Null(await repos.CreateAsync(node.Id, "x", "-bad", "", "main", false, user.Id));
        Assert.NotNull(await repos.CreateAsync(node.Id, "x", "my_repo", "", "main", false, user.Id));
        Assert.Null(await repos.CreateAsync(node.Id, "x", "my_repo", "", "main", false, user.Id));
    }

    [Fact]
    public async Task RevokedAccessKeyAndGitToken_LeftOutOfSync()
    {
        var hub = new HubRecorder();
        await using var sp = await BuildAsync(hub);
        var (node, user) = await AddNodeAndUserAsync(sp);
        using (var scope = sp.CreateScope())
        {
            var nodeHub = scope.ServiceProvider.GetRequiredService<NodeHub>();
            nodeHub.Context = new CallerContext($"conn-{node.Id}");
            await nodeHub.RegisterNode(node.ApiKey, OperatingSystemType.Linux, "/srv");
            while (!hub.Sent.Any(s => s.Method == "NodeStatusChanged")) await Task.Delay(20);
            await Task.Delay(200);
        }

        var bucket = (await sp.GetRequiredService<BucketService>().CreateAsync(node.Id, "b", "saves"))!;
        await sp.GetRequiredService<BucketService>().AssignUserAsync(bucket.Id, user.Id, AccessLevel.ReadWrite);
        var keys = sp.GetRequiredService<BucketAccessKeyService>();
        var revokedKey = (await keys.CreateKeyAsync(user.Id, "old"))!.Value.Key;
        var keptKey = (await keys.CreateKeyAsync(user.Id, null))!.Value.Key;
        await keys.DeactivateKeyAsync(revokedKey.Id);
        var bucketSync = (BucketFullSyncDto)hub.Sent.Last(s => s.Method == "SyncAllBucketAccess").Args[0]!;
        Assert.Equal([keptKey.AccessKeyId], bucketSync.Credentials.Select(c => c.AccessKeyId));

        await sp.GetRequiredService<GitRepoService>().CreateAsync(node.Id, "r", "repo", "", "main", true, user.Id);
        var tokens = sp.GetRequiredService<GitAccessTokenService>();
        var revoked = (await tokens.CreateTokenAsync(user.Id, "old", null))!.Value.Token;
        var kept = (await tokens.CreateTokenAsync(user.Id, "new", null))!.Value.Token;
        await tokens.RevokeTokenAsync(revoked.Id);
        Assert.Equal(revoked.TokenHash, hub.Sent.Last(s => s.Method == "RevokeGitAccessToken").Args[0]);
        var gitSync = (GitAccessSyncDto)hub.Sent.Last(s => s.Method == "SyncGitAccess").Args[0]!;
        Assert.Equal([kept.TokenHash], gitSync.Entries.Select(e => e.TokenHash));
    }

    [Fact]
    public void Scheduler_NextRunFollowsCron_InvalidCronGivesNull()
    {
        var next = SchedulerService.CalculateNextRun("0 4 * * *")!.Value;
        Assert.Equal((4, 0), (next.Hour, next.Minute));
        Assert.InRange(next - DateTime.UtcNow, TimeSpan.Zero, TimeSpan.FromDays(1));
        Assert.Null(SchedulerService.CalculateNextRun("every day"));
    }

    [Fact]
    public async Task Scheduler_TaskOnOfflineNode_MarkedForRetry()
    {
        await using var sp = await BuildAsync();
        var (node, _) = await AddNodeAndUserAsync(sp);
        var dbFactory = sp.GetRequiredService<IDbContextFactory<AppDbContext>>();
        var task = new ScheduledTask { Name = "start", TaskType = "Start", CronExpression = "0 4 * * *", NextRunAt = DateTime.UtcNow.AddMinutes(-1) };
        await using (var db = await dbFactory.CreateDbContextAsync())
        {
            var server = new Server { NodeId = node.Id, Name = "s1", RelativePath = "s1", Executable = "run.sh" };
            db.Servers.Add(server);
            task.ServerId = server.Id;
            db.ScheduledTasks.Add(task);
            await db.SaveChangesAsync();
        }

        var scheduler = ActivatorUtilities.CreateInstance<SchedulerService>(sp);
        await (Task)typeof(SchedulerService).GetMethod("ProcessDueTasksAsync", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(scheduler, null)!;

        await using var check = await dbFactory.CreateDbContextAsync();
        var row = await check.ScheduledTasks.SingleAsync();
        Assert.True(row.PendingRetry);
        Assert.Null(row.LastRunAt);
        Assert.True(row.NextRunAt > DateTime.UtcNow);
        Assert.Contains("(Will retry next cycle)", (await check.ActivityLogs.SingleAsync(l => l.Action == "Scheduled Task Failed")).Details);
    }

    // The Master's services as Program.cs registers them, on a fresh SQLite file.
    private static async Task<ServiceProvider> BuildAsync(HubRecorder? hub = null)
    {
        var services = new ServiceCollection();
        services.AddSingleton<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
            { ["Auth:AdminPassword"] = "pw1", ["License:ServerUrl"] = "http://127.0.0.1:1/verify" }).Build());
        services.AddLogging();
        services.AddDataProtection().UseEphemeralDataProtectionProvider();
        services.AddSingleton<IHubContext<NodeHub>>(hub ?? new HubRecorder());
        services.AddDbContextFactory<AppDbContext>(o => o.UseSqlite($"Data Source={Path.Combine(Path.GetTempPath(), $"gc-core-{Guid.NewGuid():N}.db")}"));
        services.AddHttpClient();
        services.AddHttpClient<DiscordWebhookService>();
        services.AddSingleton<LogCacheService>();
        services.AddSingleton<DownloadTrackerService>();
        services.AddSingleton<LicensingService>();
        foreach (var type in new[] { typeof(ActivityLogService), typeof(SettingsService), typeof(AuthService), typeof(NodeService), typeof(ServerService),
                     typeof(BucketService), typeof(BucketAccessKeyService), typeof(GitRepoService), typeof(GitAccessTokenService), typeof(NodeHub) })
            services.AddScoped(type);
        var sp = services.BuildServiceProvider();
        await using var db = await sp.GetRequiredService<IDbContextFactory<AppDbContext>>().CreateDbContextAsync();
        await db.Database.EnsureCreatedAsync();
        return sp;
    }

    // Tests begin behind the refusing licence, so the node row is put straight into the database.
    private static async Task<(Node, User)> AddNodeAndUserAsync(ServiceProvider sp)
    {
        await using var db = await sp.GetRequiredService<IDbContextFactory<AppDbContext>>().CreateDbContextAsync();
        var node = new Node { Name = "n1", ApiKey = Guid.NewGuid().ToString("N") };
        var user = new User { Username = "alice", PasswordHash = "-" };
        db.AddRange(node, user);
        await db.SaveChangesAsync();
        return (node, user);
    }

    private sealed class HubRecorder : IHubContext<NodeHub>, IHubClients, ISingleClientProxy
    {
        private readonly List<(string Method, object?[] Args)> _sent = new();
        public List<(string Method, object?[] Args)> Sent { get { lock (_sent) return _sent.ToList(); } }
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
        public Task<T> InvokeCoreAsync<T>(string method, object?[] args, CancellationToken cancellationToken = default) =>
            Task.FromResult(default(T)!);
    }

    private sealed class CallerContext(string connectionId) : HubCallerContext
    {
        public override string ConnectionId => connectionId;
        public override string? UserIdentifier => null;
        public override ClaimsPrincipal? User => null;
        public override IDictionary<object, object?> Items { get; } = new Dictionary<object, object?>();
        public override IFeatureCollection Features { get; } = new FeatureCollection();
        public override CancellationToken ConnectionAborted => CancellationToken.None;
        public override void Abort() { }
    }
}
