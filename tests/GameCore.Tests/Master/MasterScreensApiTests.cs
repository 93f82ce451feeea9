/*
 * Tests of the Master's HTTP API and rendered pages against the running Master process, plus node
 * calls against hand-wired services. MasterFixture starts one Master and one local HTTP listener
 * for the test class. It seeds a node, a server and a repo, then signs in, and the three
 * MasterScreensApiTests share its client and database. MasterNodeCallsTests instead build a
 * provider per test, with a HubRecorder that answers invocations. They connect a node through
 * NodeHub, then check the exact calls sent to it, webhook posts, and the rows that node reports
 * update.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using GameCore.Master.Data;
using GameCore.Master.Hubs;
using GameCore.Master.Models;
using GameCore.Master.Services;
using GameCore.Shared.DTOs;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace GameCore.Tests.Master;

using Node = GameCore.Master.Models.Node;

/// <summary>
/// The built Master as a process on a temp DB, signed in as admin, with node/server/repo rows put
/// straight into the DB (the licence refuses registering) and a stand-in node HTTP API that echoes
/// the path it was asked for.
/// </summary>
public sealed class MasterFixture : IAsyncLifetime
{
    /// <summary>
    /// After InitializeAsync this client holds the admin's sign-in cookie, and every test in the
    /// class uses it.
    /// </summary>
    public HttpClient Http = null!;
    /// <summary>
    /// Filled by InitializeAsync from the rows it writes.
    /// </summary>
    public Guid AdminId, NodeId, ServerId, RepoId;
    private Process _master = null!;
    /// <summary>
    /// Answers the Master's HTTP calls to the node's ApiUrl.
    /// </summary>
    private readonly HttpListener _node = new();

    public async Task InitializeAsync()
    {
        var nodeUrl = TestSupport.FreeUrl();
        _node.Prefixes.Add(nodeUrl + "/");
        _node.Start();
        // Each request is answered with "node:" plus its path, so a test can see which node path
        // the Master asked for. The loop runs until DisposeAsync stops the listener.
        _ = Task.Run(async () =>
        {
            while (_node.IsListening)
            {
                var ctx = await _node.GetContextAsync();
                var body = Encoding.UTF8.GetBytes("node:" + ctx.Request.Url!.AbsolutePath);
                await ctx.Response.OutputStream.WriteAsync(body);
                ctx.Response.Close();
            }
        });

        (_master, Http, var page, var dir) = await MasterTestServices.StartMasterAsync();

        // Opens the running Master's own SQLite file from outside to seed rows that the licence
        // would not let the API create.
        await using (var db = new AppDbContext(new DbContextOptionsBuilder<AppDbContext>().UseSqlite($"Data Source={dir}/gc.db").Options))
        {
            // Only the admin user exists at this point, so Single picks it.
            AdminId = (await db.Users.SingleAsync()).Id;
            // ApiUrl points at the local listener, so proxied downloads reach it. RootDirectory is
            // checked on the node page.
            var node = new Node { Name = "node-a", ApiKey = "k", ApiUrl = nodeUrl, RootDirectory = "/srv/gc" };
            var server = new Server { NodeId = node.Id, Name = "echo-srv", RelativePath = "echo", Executable = "run.sh" };
            var repo = new GitRepo { NodeId = node.Id, Name = "mods", Slug = "mods", CreatedByUserId = AdminId };
            db.AddRange(node, server, repo);
            await db.SaveChangesAsync();
            (NodeId, ServerId, RepoId) = (node.Id, server.Id, repo.Id);
        }

        // Same antiforgery scraping as the sign-in test. The cookie container keeps the sign-in
        // cookie for later requests.
        var token = Regex.Match(page, "name=\"__RequestVerificationToken\" value=\"([^\"]+)\"").Groups[1].Value;
        await Http.PostAsync("/login", new FormUrlEncodedContent(new Dictionary<string, string>
            { ["__RequestVerificationToken"] = token, ["username"] = "admin", ["password"] = "pw1" }));
    }

    public Task DisposeAsync()
    {
        // The process tree is killed and the listener stopped. Stopping the listener ends its
        // answer loop.
        _master.Kill(entireProcessTree: true);
        _node.Stop();
        return Task.CompletedTask;
    }
}

public class MasterScreensApiTests(MasterFixture m) : IClassFixture<MasterFixture>
{
    [Fact]
    public async Task AdminApi_CreatesAndUpdatesBucket_KeyAndTokenShownOnce()
    {
        // Creating a bucket returns 201 Created with the new BucketDto. A slug with a space and
        // capitals gives 400.
        var created = await m.Http.PostAsJsonAsync("/api/buckets", new CreateBucketRequest(m.NodeId, "Saves", "saves", false));
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var bucketId = (await created.Content.ReadFromJsonAsync<BucketDto>())!.Id;
        Assert.Equal(HttpStatusCode.BadRequest, (await m.Http.PostAsJsonAsync("/api/buckets", new CreateBucketRequest(m.NodeId, "x", "Bad Slug", false))).StatusCode);

        // The third argument is the quota. The returned DTO must show the new name, the public
        // flag and 1024 bytes.
        var updated = await m.Http.PutAsJsonAsync($"/api/buckets/{bucketId}", new UpdateBucketRequest("Saves 2", true, 1024));
        var bucket = (await updated.Content.ReadFromJsonAsync<BucketDto>())!;
        Assert.Equal(("Saves 2", true, 1024L), (bucket.Name, bucket.IsPublic, bucket.QuotaBytes));
        // The two-argument form leaves the quota out. An unknown id gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await m.Http.PutAsJsonAsync($"/api/buckets/{Guid.NewGuid()}", new UpdateBucketRequest("x", true))).StatusCode);

        // The secret comes back in the create response, and the test checks its length.
        var key = await (await m.Http.PostAsJsonAsync("/api/buckets/keys", new CreateKeyRequest(m.AdminId, "cli"))).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(40, key.GetProperty("secretAccessKey").GetString()!.Length);
        // A new git token is returned in plain text, starting with "gcpat_".
        var token = await (await m.Http.PostAsJsonAsync("/api/git/tokens", new CreateTokenRequest(m.AdminId, "ci", null))).Content.ReadFromJsonAsync<JsonElement>();
        Assert.StartsWith("gcpat_", token.GetProperty("token").GetString());

        // The bot's redemption is anonymous; an unknown token is refused.
        using var anonymous = new HttpClient { BaseAddress = m.Http.BaseAddress };
        // Without a cookie the link endpoint still answers 400 instead of redirecting to login,
        // which shows redemption needs no sign-in.
        Assert.Equal(HttpStatusCode.BadRequest, (await anonymous.PostAsJsonAsync("/api/discord/link", new { token = "NOPE", discordId = 42 })).StatusCode);
    }

    [Fact]
    public async Task Downloads_StreamFromNodeAsAttachment_OnlyWhenSignedIn()
    {
        // The signed-in admin gets bucket access by creating it, and browses with an access key.
        var bucket = await (await m.Http.PostAsJsonAsync("/api/buckets", new CreateBucketRequest(m.NodeId, "Files", "files", false))).Content.ReadFromJsonAsync<BucketDto>();
        await m.Http.PostAsJsonAsync("/api/buckets/keys", new CreateKeyRequest(m.AdminId, ""));

        // The key "dir%2Fa.txt" becomes "dir/a.txt" and is forwarded under the bucket slug. The
        // listener then echoes "/files/dir/a.txt".
        var obj = await m.Http.GetAsync($"/api/buckets/{bucket!.Id}/objects/download?key=dir%2Fa.txt");
        Assert.Equal("node:/files/dir/a.txt", await obj.Content.ReadAsStringAsync());
        // The download name is the key's last segment.
        Assert.Equal("a.txt", obj.Content.Headers.ContentDisposition!.FileName);

        // The raw file call goes to the node's git-internal path for the repo slug. ref and path
        // travel in the query, which the echo does not include.
        var raw = await m.Http.GetAsync($"/api/git/repos/{m.RepoId}/raw?ref=main&path=docs%2Fn.txt");
        Assert.Equal("node:/api/git-internal/mods/raw", await raw.Content.ReadAsStringAsync());
        Assert.Equal("attachment", raw.Content.Headers.ContentDisposition!.DispositionType);
        Assert.Equal("n.txt", raw.Content.Headers.ContentDisposition.FileName);

        // Redirects are not followed, so the Location header of the login redirect can be read.
        using var anonymous = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = m.Http.BaseAddress };
        Assert.StartsWith("/login", (await anonymous.GetAsync($"/api/git/repos/{m.RepoId}/raw?ref=main&path=a")).Headers.Location!.PathAndQuery);
    }

    [Fact]
    public async Task Screens_ConsoleFilesAndNodeDetails_Render()
    {
        // GetStringAsync throws on a non-success status, so each page below also answered with
        // success.
        var console = await m.Http.GetStringAsync($"/servers/{m.ServerId}");
        Assert.Contains("echo-srv", console);
        Assert.Contains("placeholder=\"Enter command...\"", console);
        // The node is offline (no hub connection), which the file browser says.
        Assert.Contains("the node is offline", await m.Http.GetStringAsync($"/servers/{m.ServerId}/files"));
        var node = await m.Http.GetStringAsync($"/nodes/{m.NodeId}");
        // The node page shows the seeded RootDirectory and the server that lives on the node.
        Assert.Contains("/srv/gc", node);
        Assert.Contains("No metrics reported yet.", node);
        Assert.Contains("echo-srv", node);
        // An unknown server id still renders a page, with a not-found message.
        Assert.Contains("Server not found.", await m.Http.GetStringAsync($"/servers/{Guid.NewGuid()}"));
    }
}

/// <summary>The Master's services wired by hand, with a hub context that answers node calls.</summary>
public class MasterNodeCallsTests
{
    // A fresh node row, connected through the hub.
    private static async Task<(NodeHub Hub, Node Node, IServiceScope Scope)> ConnectNodeAsync(ServiceProvider sp)
    {
        // A random ApiKey, which ConnectAsync then passes to RegisterNode.
        var node = new Node { Name = "n", ApiKey = Guid.NewGuid().ToString("N") };
        await using (var db = await sp.GetRequiredService<IDbContextFactory<AppDbContext>>().CreateDbContextAsync())
        {
            db.Nodes.Add(node);
            await db.SaveChangesAsync();
        }
        var (hub, scope) = await MasterTestServices.ConnectAsync(sp, node);
        return (hub, node, scope);
    }

    [Fact]
    public async Task FileCalls_GoUnderTheServerFolder_OfflineNodeGivesNull()
    {
        // Invocations get answers as a node would give them, so file calls on the online server
        // succeed.
        var hub = AnsweringHub();
        await using var sp = await MasterTestServices.BuildAsync(hub);
        var (_, node, scope) = await ConnectNodeAsync(sp);
        Guid online, offline;
        await using (var db = await sp.GetRequiredService<IDbContextFactory<AppDbContext>>().CreateDbContextAsync())
        {
            // This node is never connected, so its server is offline.
            var other = new Node { Name = "off", ApiKey = "off" };
            var s1 = new Server { NodeId = node.Id, Name = "s1", RelativePath = "srv1" };
            var s2 = new Server { NodeId = other.Id, Name = "s2", RelativePath = "srv2" };
            db.AddRange(other, s1, s2);
            await db.SaveChangesAsync();
            (online, offline) = (s1.Id, s2.Id);
        }
        var servers = scope.ServiceProvider.GetRequiredService<ServerService>();

        // Each invocation is recorded as the method and its arguments joined by spaces. Paths are
        // joined under the server's RelativePath, so "cfg/a.txt" on "srv1" becomes "ReadFile
        // srv1/cfg/a.txt".
        Assert.NotNull(await servers.GetDirectoryContentsAsync(online, ""));
        await servers.ReadFileAsync(online, "cfg/a.txt");
        await servers.WriteFileAsync(online, "cfg/a.txt", "x=1");
        await servers.DeleteFileAsync(online, "old");
        await servers.CreateDirectoryAsync(online, "cfg/new");
        Assert.Equal(["GetDirectoryContents srv1", "ReadFile srv1/cfg/a.txt", "WriteFile srv1/cfg/a.txt x=1", "DeleteFile srv1/old", "CreateDirectory srv1/cfg/new"],
            hub.Invoked.Where(i => i.Contains("srv1")));
        // For the offline server the listing is null and the write is false.
        Assert.Null(await servers.GetDirectoryContentsAsync(offline, ""));
        Assert.False(await servers.WriteFileAsync(offline, "a", "b"));

        // Deleting stops the process and removes its folder on the node, then the row.
        Assert.True(await servers.DeleteServerAsync(online));
        // The process is stopped first, with the server id and False, then the server's folder
        // "srv1" is deleted.
        Assert.Equal([$"StopServer {online} False", "DeleteFile srv1"], hub.Invoked.TakeLast(2));
        Assert.Null(await servers.GetServerByIdAsync(online));
        // The scope came from ConnectNodeAsync and is disposed here by hand.
        scope.Dispose();
    }

    [Fact]
    public async Task GitPush_PostsToRepoWebhook_UnlessNotifyOnPushIsFalse()
    {
        // This listener receives the Discord webhook posts.
        using var discord = new HttpListener();
        var url = TestSupport.FreeUrl();
        discord.Prefixes.Add(url + "/");
        discord.Start();
        var posts = new List<string>();
        _ = Task.Run(async () =>
        {
            while (discord.IsListening)
            {
                var ctx = await discord.GetContextAsync();
                // Requests are recorded from the listener's task, so the list is locked. Each
                // entry is the path, then the body.
                lock (posts) posts.Add(ctx.Request.Url!.AbsolutePath + " " + new StreamReader(ctx.Request.InputStream).ReadToEnd());
                ctx.Response.StatusCode = 204;
                ctx.Response.Close();
            }
        });
        // The global webhook is the "/global" path, so its posts can be told apart from the repo's
        // "/repo" posts.
        await using var sp = await MasterTestServices.BuildAsync(AnsweringHub(), discordUrl: url + "/global");
        var (hub, node, scope) = await ConnectNodeAsync(sp);
        await using (var db = await sp.GetRequiredService<IDbContextFactory<AppDbContext>>().CreateDbContextAsync())
        {
            var user = new User { Username = "u" };
            db.AddRange(user,
                new GitRepo { NodeId = node.Id, Name = "Mods", Slug = "mods", CreatedByUserId = user.Id, WebhookUrl = url + "/repo" },
                new GitRepo { NodeId = node.Id, Name = "Quiet", Slug = "quiet", CreatedByUserId = user.Id, NotifyOnPush = false });
            await db.SaveChangesAsync();
        }
        // The arguments are the repo slug, the pusher and a size. The next test shows that size
        // landing in SizeBytes.
        await hub.ReportGitPush("mods", "alice", 1);
        await hub.ReportGitPush("quiet", "alice", 1);

        // Only the push to Mods, and to its own webhook (the node-connected notice goes to /global).
        var post = Assert.Single(posts, p => p.Contains("Git Push"));
        Assert.StartsWith("/repo ", post);
        // The post body names the pusher and the repo name, both in bold markdown.
        Assert.Contains("**alice** pushed to **Mods**", post);
        // The Settings page's test message reports a webhook that cannot be reached.
        await Assert.ThrowsAsync<HttpRequestException>(() => sp.GetRequiredService<DiscordWebhookService>().SendTestNotificationAsync("http://127.0.0.1:1/webhook"));
        scope.Dispose();
        discord.Stop();
    }

    [Fact]
    public async Task NodeReports_SetRepoSize_AndLastUsedAtOfKeyAndToken()
    {
        await using var sp = await MasterTestServices.BuildAsync(AnsweringHub());
        var (hub, node, scope) = await ConnectNodeAsync(sp);
        var dbFactory = sp.GetRequiredService<IDbContextFactory<AppDbContext>>();
        await using (var db = await dbFactory.CreateDbContextAsync())
        {
            var user = new User { Username = "u" };
            // The key and token rows are matched by AccessKeyId "AK1" and TokenHash "h1" in the
            // reports below.
            db.AddRange(user, new GitRepo { NodeId = node.Id, Name = "Mods", Slug = "mods", CreatedByUserId = user.Id },
                new BucketAccessKey { UserId = user.Id, AccessKeyId = "AK1" }, new GitAccessToken { UserId = user.Id, TokenHash = "h1" });
            await db.SaveChangesAsync();
        }

        // The reported size, 12345, becomes the repo's SizeBytes.
        await hub.ReportGitPush("mods", "alice", 12345);
        await hub.ReportAccessKeyUsed("AK1");
        await hub.ReportGitTokenUsed("h1");

        await using var check = await dbFactory.CreateDbContextAsync();
        // Each report wrote its change to the database, as this fresh context shows.
        Assert.Equal(12345, (await check.GitRepos.SingleAsync()).SizeBytes);
        Assert.NotNull((await check.BucketAccessKeys.SingleAsync()).LastUsedAt);
        Assert.NotNull((await check.GitAccessTokens.SingleAsync()).LastUsedAt);
        scope.Dispose();
    }

    [Fact]
    public void DiscordLinkToken_RedeemsOnce()
    {
        // Built directly, with no services, and holding its tokens itself.
        var links = new DiscordLinkService();
        var user = Guid.NewGuid();
        var token = links.GenerateLinkToken(user);

        // A token that was never issued gives null.
        Assert.Null(links.RedeemLinkToken("00000000"));
        Assert.Equal(user, links.RedeemLinkToken(token));
        // A second redemption of the same token gives null, so each token links at most once.
        Assert.Null(links.RedeemLinkToken(token));
    }

    // Node calls answer as a node would: an empty listing, an empty file, success.
    private static HubRecorder AnsweringHub() =>
        new(t => t == typeof(DirectoryListingDto) ? new DirectoryListingDto() : t == typeof(string) ? "" : t == typeof(bool) ? true : null);
}
