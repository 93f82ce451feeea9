/*
 * Tests of Master behaviour. Sign-in is tested against the built Master process. Password change,
 * licence gating, slug rules, the sync of revoked credentials, imports on offline nodes and the
 * scheduler are tested against services built by MasterTestServices on a fresh SQLite file. Node
 * registration is refused under the test licence, so these tests write Node and User rows straight
 * into the database through AddNodeAndUserAsync. What the Master would push to nodes is read back
 * from HubRecorder.Sent.
 */
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using GameCore.Master.Data;
using GameCore.Master.Models;
using GameCore.Master.Services;
using GameCore.Shared.DTOs;
using GameCore.Shared.Enums;
using Microsoft.EntityFrameworkCore;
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
        var (master, http, page, _) = await MasterTestServices.StartMasterAsync();
        try
        {
            // The login form posts need the antiforgery token, so it is scraped from the login
            // page that was fetched at start.
            var token = Regex.Match(page, "name=\"__RequestVerificationToken\" value=\"([^\"]+)\"").Groups[1].Value;
            // Every post goes in as admin with ReturnUrl /nodes, so a good login should redirect
            // there.
            Task<HttpResponseMessage> Post(string path, string password) => http.PostAsync(path, new FormUrlEncodedContent(new Dictionary<string, string>
                { ["__RequestVerificationToken"] = token, ["username"] = "admin", ["password"] = password, ["ReturnUrl"] = "/nodes" }));

            // The client does not follow redirects, so an unauthenticated page request shows its
            // redirect to /login in the Location header.
            Assert.StartsWith("/login", (await http.GetAsync("/nodes")).Headers.Location!.PathAndQuery);
            // A bad password sends the user back to the login page with error=1 in the query.
            Assert.Contains("error=1", (await Post("/login", "wrong")).Headers.Location!.ToString());
            Assert.Equal("/nodes", (await Post("/login", "pw1")).Headers.Location!.ToString());
            Assert.Equal(HttpStatusCode.OK, (await http.GetAsync("/nodes")).StatusCode);
            // After logout the Location is /login. The next request to /nodes is redirected again,
            // which shows the cookie no longer signs in.
            Assert.Equal("/login", (await Post("/logout", "")).Headers.Location!.ToString());
            Assert.Equal(HttpStatusCode.Redirect, (await http.GetAsync("/nodes")).StatusCode);
        }
        finally
        {
            // The whole process tree is killed, because the Master runs under the dotnet host.
            master.Kill(entireProcessTree: true);
            http.Dispose();
        }
    }

    [Fact]
    public async Task ChangePassword_RefusesWrongCurrentPassword()
    {
        await using var sp = await MasterTestServices.BuildAsync();
        var auth = sp.GetRequiredService<AuthService>();
        await auth.SeedAdminAsync();

        // A wrong current password returns false, and the next line checks that the old password
        // still works.
        Assert.False(await auth.ChangePasswordAsync("admin", "not-it", "new-pw"));
        Assert.NotNull(await auth.ValidateCredentialsAsync("admin", "pw1"));
        Assert.True(await auth.ChangePasswordAsync("admin", "pw1", "new-pw"));
        Assert.Null(await auth.ValidateCredentialsAsync("admin", "pw1"));
        // After the change, only the new password validates, and the seeded admin keeps the Admin
        // role.
        Assert.Equal("Admin", (await auth.ValidateCredentialsAsync("admin", "new-pw"))!.Role);
    }

    [Fact]
    public async Task CreateNode_RefusedWhileLicenceUnverified()
    {
        await using var sp = await MasterTestServices.BuildAsync();
        // After verification the licence allows zero nodes, as the message below states, so even
        // the first CreateNodeAsync throws.
        await sp.GetRequiredService<LicensingService>().VerifyAsync();

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => sp.GetRequiredService<NodeService>().CreateNodeAsync("n1"));
        Assert.Equal("Node limit reached: your licence allows 0 node(s) and 0 are registered.", ex.Message);
    }

    [Fact]
    public async Task BucketAndRepoSlugs_InvalidReservedOrTakenRefused()
    {
        await using var sp = await MasterTestServices.BuildAsync();
        var (node, user) = await AddNodeAndUserAsync(sp);
        var buckets = sp.GetRequiredService<BucketService>();
        var repos = sp.GetRequiredService<GitRepoService>();

        // Null means refused. The refusals are "Ab" as an invalid slug, "api" as a reserved one,
        // and a second "saves-1" on the same node as taken.
        Assert.Null(await buckets.CreateAsync(node.Id, "x", "Ab"));
        Assert.Null(await buckets.CreateAsync(node.Id, "x", "api"));
        Assert.NotNull(await buckets.CreateAsync(node.Id, "x", "saves-1"));
        Assert.Null(await buckets.CreateAsync(node.Id, "x", "saves-1"));
        // Repos follow the same pattern: "git" and "-bad" are refused, "my_repo" is accepted, and
        // the same slug twice is refused.
        Assert.Null(await repos.CreateAsync(node.Id, "x", "git", "", "main", false, user.Id));
        Assert.Null(await repos.CreateAsync(node.Id, "x", "-bad", "", "main", false, user.Id));
        Assert.NotNull(await repos.CreateAsync(node.Id, "x", "my_repo", "", "main", false, user.Id));
        Assert.Null(await repos.CreateAsync(node.Id, "x", "my_repo", "", "main", false, user.Id));
    }

    [Fact]
    public async Task RevokedAccessKeyAndGitToken_LeftOutOfSync()
    {
        // The recorder is passed in so the messages the services send to the node can be
        // inspected.
        var hub = new HubRecorder();
        await using var sp = await MasterTestServices.BuildAsync(hub);
        var (node, user) = await AddNodeAndUserAsync(sp);
        // The test waits until the connect's NodeStatusChanged has been sent, plus a short pause.
        // This lets messages from the connect settle before the checks below read the latest
        // sends.
        using ((await MasterTestServices.ConnectAsync(sp, node)).Scope)
        {
            while (!hub.Sent.Any(s => s.Method == "NodeStatusChanged")) await Task.Delay(20);
            await Task.Delay(200);
        }

        var bucket = (await sp.GetRequiredService<BucketService>().CreateAsync(node.Id, "b", "saves"))!;
        await sp.GetRequiredService<BucketService>().AssignUserAsync(bucket.Id, user.Id, AccessLevel.ReadWrite);
        var keys = sp.GetRequiredService<BucketAccessKeyService>();
        var revokedKey = (await keys.CreateKeyAsync(user.Id, "old"))!.Value.Key;
        var keptKey = (await keys.CreateKeyAsync(user.Id, null))!.Value.Key;
        await keys.DeactivateKeyAsync(revokedKey.Id);
        // The newest bucket sync after the deactivation lists only the key that is still active.
        var bucketSync = (BucketFullSyncDto)hub.Sent.Last(s => s.Method == "SyncAllBucketAccess").Args[0]!;
        Assert.Equal([keptKey.AccessKeyId], bucketSync.Credentials.Select(c => c.AccessKeyId));
        // Unassigning the user's last bucket on the node takes their key off the node too.
        await sp.GetRequiredService<BucketService>().UnassignUserAsync(bucket.Id, user.Id);
        Assert.Empty(((BucketFullSyncDto)hub.Sent.Last(s => s.Method == "SyncAllBucketAccess").Args[0]!).Credentials);

        await sp.GetRequiredService<GitRepoService>().CreateAsync(node.Id, "r", "repo", "", "main", true, user.Id);
        var tokens = sp.GetRequiredService<GitAccessTokenService>();
        var revoked = (await tokens.CreateTokenAsync(user.Id, "old", null))!.Value.Token;
        var kept = (await tokens.CreateTokenAsync(user.Id, "new", null))!.Value.Token;
        await tokens.RevokeTokenAsync(revoked.Id);
        // Revoking sends the hash to the node at once. The git sync that follows lists only the
        // token that was kept.
        Assert.Equal(revoked.TokenHash, hub.Sent.Last(s => s.Method == "RevokeGitAccessToken").Args[0]);
        var gitSync = (GitAccessSyncDto)hub.Sent.Last(s => s.Method == "SyncGitAccess").Args[0]!;
        Assert.Equal([kept.TokenHash], gitSync.Entries.Select(e => e.TokenHash));
    }

    [Fact]
    public async Task RepoImport_OnOfflineNode_RefusedWithoutRecord()
    {
        await using var sp = await MasterTestServices.BuildAsync();
        var (node, user) = await AddNodeAndUserAsync(sp);

        // No ConnectAsync was called, so the node counts as offline. The import returns null, and
        // the check below shows no row was left behind.
        Assert.Null(await sp.GetRequiredService<GitRepoService>().ImportAsync(node.Id, "Imported", "imported", "", false, "https://example.com/r.git", null, null, user.Id));
        await using var db = await sp.GetRequiredService<IDbContextFactory<AppDbContext>>().CreateDbContextAsync();
        Assert.False(await db.GitRepos.AnyAsync());
    }

    [Fact]
    public void Scheduler_NextRunFollowsCron_InvalidCronGivesNull()
    {
        // "0 4 * * *" is every day at 04:00. The next run must be at that time and at most one day
        // after the current UTC time.
        var next = SchedulerService.CalculateNextRun("0 4 * * *")!.Value;
        Assert.Equal((4, 0), (next.Hour, next.Minute));
        Assert.InRange(next - DateTime.UtcNow, TimeSpan.Zero, TimeSpan.FromDays(1));
        // Text that is not a cron expression gives null rather than an exception.
        Assert.Null(SchedulerService.CalculateNextRun("every day"));
    }

    [Fact]
    public async Task Scheduler_TaskOnOfflineNode_MarkedForRetry()
    {
        await using var sp = await MasterTestServices.BuildAsync();
        var (node, _) = await AddNodeAndUserAsync(sp);
        var dbFactory = sp.GetRequiredService<IDbContextFactory<AppDbContext>>();
        // A NextRunAt one minute in the past makes the task due on the next pass.
        var task = new ScheduledTask { Name = "start", TaskType = "Start", CronExpression = "0 4 * * *", NextRunAt = DateTime.UtcNow.AddMinutes(-1) };
        await using (var db = await dbFactory.CreateDbContextAsync())
        {
            // The server's node was never connected, so running the task on it fails.
            var server = new Server { NodeId = node.Id, Name = "s1", RelativePath = "s1", Executable = "run.sh" };
            db.Servers.Add(server);
            task.ServerId = server.Id;
            db.ScheduledTasks.Add(task);
            await db.SaveChangesAsync();
        }

        // SchedulerService is not registered by BuildAsync, so it is built here from the
        // provider's services.
        var scheduler = ActivatorUtilities.CreateInstance<SchedulerService>(sp);
        // Reflection runs one pass of the private ProcessDueTasksAsync directly.
        await (Task)typeof(SchedulerService).GetMethod("ProcessDueTasksAsync", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(scheduler, null)!;

        await using var check = await dbFactory.CreateDbContextAsync();
        var row = await check.ScheduledTasks.SingleAsync();
        // A failed run sets PendingRetry, leaves LastRunAt empty, moves NextRunAt into the future
        // and logs the failure with the retry note.
        Assert.True(row.PendingRetry);
        Assert.Null(row.LastRunAt);
        Assert.True(row.NextRunAt > DateTime.UtcNow);
        Assert.Contains("(Will retry next cycle)", (await check.ActivityLogs.SingleAsync(l => l.Action == "Scheduled Task Failed")).Details);
    }

    // Tests begin behind the refusing licence, so the node row is put straight into the database.
    private static async Task<(Node, User)> AddNodeAndUserAsync(ServiceProvider sp)
    {
        await using var db = await sp.GetRequiredService<IDbContextFactory<AppDbContext>>().CreateDbContextAsync();
        // A fresh random ApiKey per call keeps the key apart from other nodes.
        var node = new Node { Name = "n1", ApiKey = Guid.NewGuid().ToString("N") };
        var user = new User { Username = "alice", PasswordHash = "-" };
        db.AddRange(node, user);
        await db.SaveChangesAsync();
        return (node, user);
    }
}
