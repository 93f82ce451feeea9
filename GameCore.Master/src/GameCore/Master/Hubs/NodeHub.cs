using System.Collections.Concurrent;
using GameCore.Master.Data;
using GameCore.Master.Services;
using GameCore.Shared.DTOs;
using GameCore.Shared.Enums;
using GameCore.Shared.Interfaces;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

namespace GameCore.Master.Hubs;

/// <summary>
/// The hub nodes connect to (/hubs/node). Instances are transient, so every state that outlives one
/// call is static: the node → connection map and the latest metrics per node.
/// </summary>
public class NodeHub : Hub, INodeClient
{
    private static readonly ConcurrentDictionary<Guid, string> Connections = new();
    /// <summary>
    /// Metrics are never removed on disconnect. GetLatestMetrics keeps returning the last snapshot
    /// of an offline node.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, SystemMetricsDto> Metrics = new();

    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ActivityLogService _activityLog;
    private readonly DiscordWebhookService _discord;
    private readonly LogCacheService _logCache;
    private readonly DownloadTrackerService _downloadTracker;
    private readonly ILogger<NodeHub> _logger;

    public NodeHub(
        IDbContextFactory<AppDbContext> dbFactory,
        IServiceScopeFactory scopeFactory,
        ActivityLogService activityLog,
        DiscordWebhookService discord,
        LogCacheService logCache,
        DownloadTrackerService downloadTracker,
        ILogger<NodeHub> logger)
    {
        _dbFactory = dbFactory;
        _scopeFactory = scopeFactory;
        _activityLog = activityLog;
        _discord = discord;
        _logCache = logCache;
        _downloadTracker = downloadTracker;
        _logger = logger;
    }

    public static string? GetConnectionForNode(Guid nodeId) =>
        Connections.TryGetValue(nodeId, out var connectionId) ? connectionId : null;

    public static SystemMetricsDto? GetLatestMetrics(Guid nodeId) =>
        Metrics.TryGetValue(nodeId, out var metrics) ? metrics : null;

    private static Guid? GetNodeForConnection(string connectionId) =>
        Connections.FirstOrDefault(c => c.Value == connectionId) is { Value: not null } entry ? entry.Key : null;

    public async Task<Guid> RegisterNode(string apiKey, OperatingSystemType os, string rootDirectory)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var node = await db.Nodes.FirstOrDefaultAsync(n => n.ApiKey == apiKey);
        if (node == null)
        {
            _logger.LogWarning("Node registration refused: unknown API key (connection {ConnectionId})", Context.ConnectionId);
            // Guid.Empty tells the node it was refused. The connection itself stays open.
            return Guid.Empty;
        }

        node.IsOnline = true;
        node.LastSeen = DateTime.UtcNow;
        node.OS = os;
        node.RootDirectory = rootDirectory;
        await db.SaveChangesAsync();
        // A node registering again replaces its connection id here. The map is written only after
        // the database save succeeds.
        Connections[node.Id] = Context.ConnectionId;
        _logger.LogInformation("Node {NodeName} ({NodeId}) registered", node.Name, node.Id);

        // A hub method cannot await a client result from its own connection while it runs, so the
        // work that calls back into the node runs after RegisterNode has returned.
        var nodeId = node.Id;
        var nodeName = node.Name;
        // This is fire-and-forget. The hub instance and its scoped services are gone by the time
        // it runs, so the work gets a fresh scope. Its exceptions are caught inside.
        _ = Task.Run(() => AfterRegisterAsync(_scopeFactory, nodeId, nodeName, os));
        return nodeId;
    }

    /// <summary>
    /// The steps run in order: Discord, status broadcast, bucket resync, git resync, auto-start.
    /// The first exception ends the sequence and is only logged, so the later steps are skipped.
    /// </summary>
    private static async Task AfterRegisterAsync(IServiceScopeFactory scopeFactory, Guid nodeId, string nodeName, OperatingSystemType os)
    {
        using var scope = scopeFactory.CreateScope();
        var services = scope.ServiceProvider;
        var logger = services.GetRequiredService<ILogger<NodeHub>>();
        try
        {
            await services.GetRequiredService<DiscordWebhookService>().NotifyNodeConnectedAsync(nodeName, os.ToString());
            await services.GetRequiredService<IHubContext<NodeHub>>().Clients.All.SendAsync("NodeStatusChanged", nodeId, true);
            await services.GetRequiredService<BucketService>().PushFullResyncAsync(nodeId);
            await services.GetRequiredService<GitRepoService>().PushFullResyncAsync(nodeId);

            var dbFactory = services.GetRequiredService<IDbContextFactory<AppDbContext>>();
            List<Guid> autoStart;
            await using (var db = await dbFactory.CreateDbContextAsync())
            {
                // The ids are materialised and the context disposed before any server is started.
                autoStart = await db.Servers.Where(s => s.NodeId == nodeId && s.AutoStart).Select(s => s.Id).ToListAsync();
            }
            var serverService = services.GetRequiredService<ServerService>();
            foreach (var serverId in autoStart)
            {
                // Servers start one at a time. A failing start stops the remaining ones.
                await serverService.StartServerAsync(serverId);
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Post-registration work failed for node {NodeId}", nodeId);
        }
    }

    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        var nodeId = GetNodeForConnection(Context.ConnectionId);
        // TryRemove with the pair removes the entry only while it still holds this connection.
        // When a node has registered again on a new connection, the old connection's disconnect
        // leaves the node online and sends no notifications.
        if (nodeId.HasValue && Connections.TryRemove(new KeyValuePair<Guid, string>(nodeId.Value, Context.ConnectionId)))
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            var node = await db.Nodes.FindAsync(nodeId.Value);
            if (node != null)
            {
                node.IsOnline = false;
                await db.SaveChangesAsync();
                _logger.LogWarning("Node {NodeName} ({NodeId}) disconnected", node.Name, node.Id);
                await Clients.All.SendAsync("NodeStatusChanged", node.Id, false);
                await _discord.NotifyNodeDisconnectedAsync(node.Name);
            }
        }
        await base.OnDisconnectedAsync(exception);
    }

    /// <summary>
    /// An unknown node id is ignored. A heartbeat also sets IsOnline, which OnDisconnectedAsync may
    /// have cleared.
    /// </summary>
    public async Task Heartbeat(Guid nodeId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var node = await db.Nodes.FindAsync(nodeId);
        if (node == null) return;
        node.LastSeen = DateTime.UtcNow;
        node.IsOnline = true;
        await db.SaveChangesAsync();
    }

    public Task UpdateNodeMetrics(Guid nodeId, SystemMetricsDto metrics)
    {
        // Each report replaces the previous one, so no history is kept.
        Metrics[nodeId] = metrics;
        return Task.CompletedTask;
    }

    public Task StreamLog(Guid serverId, string line, bool isError = false)
    {
        _logCache.AddLog(serverId, DateTime.UtcNow, line, isError);
        return Task.CompletedTask;
    }

    public async Task UpdateServerStatus(Guid serverId, ServerStatusDto status)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var server = await db.Servers.Include(s => s.Node).FirstOrDefaultAsync(s => s.Id == serverId);
        if (server == null) return;

        var previous = server.State;
        server.State = status.State;
        server.ProcessId = status.ProcessId;
        // StartedAt is set only if empty, back-dated by the reported uptime. A report at 12:05
        // with 5 minutes of uptime gives 12:00. Starting, Stopping and Installing leave it
        // untouched.
        if (status.State == ServerState.Running)
            server.StartedAt ??= DateTime.UtcNow - (status.Uptime ?? TimeSpan.Zero);
        else if (status.State is ServerState.Stopped or ServerState.Crashed)
            server.StartedAt = null;
        await db.SaveChangesAsync();

        // State is saved on every report, but logging and notifications happen only on a change.
        if (previous == status.State) return;
        if (status.State == ServerState.Running)
        {
            await _activityLog.LogAsync("Server Started", "Server", server.Id, server.Name, $"PID {status.ProcessId}");
            await _discord.NotifyServerStartedAsync(server);
        }
        else if (status.State == ServerState.Stopped && previous is ServerState.Running or ServerState.Stopping)
        {
            await _activityLog.LogAsync("Server Stopped", "Server", server.Id, server.Name);
            await _discord.NotifyServerStoppedAsync(server);
        }
    }

    public async Task ServerCrashed(Guid serverId, int exitCode, string lastOutput)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var server = await db.Servers.Include(s => s.Node).FirstOrDefaultAsync(s => s.Id == serverId);
        if (server == null) return;

        // There is no check of the previous state. A repeated crash report logs and notifies
        // again.
        server.State = ServerState.Crashed;
        server.ProcessId = null;
        server.StartedAt = null;
        await db.SaveChangesAsync();

        await _activityLog.LogAsync("Server Crashed", "Server", server.Id, server.Name, $"Exit code {exitCode}");
        await _discord.NotifyServerCrashedAsync(server, exitCode, lastOutput);
    }

    public async Task InstallProgress(Guid serverId, int progressPercent, string status)
    {
        _logCache.AddLog(serverId, DateTime.UtcNow, $"[Install {progressPercent}%] {status}", false);
        // A late progress message must not put a finished install back into Installing.
        if (progressPercent >= 100) return;

        await using var db = await _dbFactory.CreateDbContextAsync();
        var server = await db.Servers.FindAsync(serverId);
        // An unknown server, or one already Installing, skips the write.
        if (server == null || server.State == ServerState.Installing) return;
        server.State = ServerState.Installing;
        await db.SaveChangesAsync();
    }

    public async Task BackupComplete(Guid serverId, string backupPath, long sizeBytes)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var server = await db.Servers.FindAsync(serverId);
        // The backup is logged even for an unknown server, with a null name.
        await _activityLog.LogAsync("Server Backup Completed", "Server", serverId, server?.Name, $"{backupPath} ({sizeBytes} bytes)");
    }

    public async Task ReportBucketUsage(Guid bucketId, long usedBytes)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var bucket = await db.Buckets.FindAsync(bucketId);
        if (bucket == null) return;
        bucket.UsedBytes = usedBytes;
        await db.SaveChangesAsync();
    }

    public async Task ReportNodeInfo(Guid nodeId, string version, string apiUrl, int? gameServerLimit)
    {
        // Only the node that registered on this connection may report for itself.
        if (GetNodeForConnection(Context.ConnectionId) != nodeId) return;
        await using var db = await _dbFactory.CreateDbContextAsync();
        var node = await db.Nodes.FindAsync(nodeId);
        if (node == null) return;
        node.Version = version;
        node.ApiUrl = apiUrl;
        // Null is written as reported. The model default of 0 applies only when a row is inserted.
        node.GameServerLimit = gameServerLimit;
        await db.SaveChangesAsync();
    }

    public Task DownloadComplete(string gameId, string fileName, bool success, string? error)
    {
        _downloadTracker.NotifyDownloadComplete(gameId, fileName, success, error);
        return Task.CompletedTask;
    }

    /// <summary>The node measures the bare repo on disk after the push and sends its size.</summary>
    public async Task ReportGitPush(string slug, string username, long sizeBytes)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var nodeId = GetNodeForConnection(Context.ConnectionId);
        var repo = await db.GitRepos.FirstOrDefaultAsync(r => r.Slug == slug && r.NodeId == nodeId);
        // The push is logged even when no repo matches this slug on the sending node. Size and
        // Discord are updated only for a match.
        await _activityLog.LogAsync("Git Push", "GitRepo", repo?.Id, slug, $"Pushed by {username}");
        if (repo == null) return;
        repo.SizeBytes = sizeBytes;
        await db.SaveChangesAsync();
        await _discord.NotifyGitPushAsync(repo, username);
    }

    /// <summary>The node accepted a request signed with this access key.</summary>
    public async Task ReportAccessKeyUsed(string accessKeyId)
    {
        if (GetNodeForConnection(Context.ConnectionId) == null) return;
        await using var db = await _dbFactory.CreateDbContextAsync();
        // This runs as a single UPDATE without loading the entity. An unknown key changes zero
        // rows.
        await db.BucketAccessKeys.Where(k => k.AccessKeyId == accessKeyId).ExecuteUpdateAsync(k => k.SetProperty(x => x.LastUsedAt, DateTime.UtcNow));
    }

    /// <summary>The node accepted a Git request authenticated with the token of this hash.</summary>
    public async Task ReportGitTokenUsed(string tokenHash)
    {
        if (GetNodeForConnection(Context.ConnectionId) == null) return;
        await using var db = await _dbFactory.CreateDbContextAsync();
        await db.GitAccessTokens.Where(t => t.TokenHash == tokenHash).ExecuteUpdateAsync(t => t.SetProperty(x => x.LastUsedAt, DateTime.UtcNow));
    }
}
