/*
 * Reads game server rows into DTOs and carries out every operation on a server's node. Each
 * operation loads the row without tracking, looks up the node's live hub connection through
 * NodeHub and, if there is one, invokes a node method by name through CallAsync. CallAsync turns a
 * failure or timeout into default, so callers see false, null or an empty list. Create, delete,
 * settings, start, stop and install also write activity log entries. Create and delete change the
 * database even when the node is offline, skipping the node calls.
 */
using System.Text.RegularExpressions;
using GameCore.Master.Data;
using GameCore.Master.Hubs;
using GameCore.Master.Models;
using GameCore.Shared.DTOs;
using GameCore.Shared.Enums;
using GameCore.Shared.Helpers;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

namespace GameCore.Master.Services;

/// <summary>
/// Server rows and their operations. Every operation runs on the server's node through the hub;
/// an offline node gives false (or "Node is offline"), never a silent success.
/// </summary>
public class ServerService
{
    /// <summary>
    /// Short calls such as file access, start and stop get 30 seconds; backups and installs get two
    /// hours.
    /// </summary>
    private static readonly TimeSpan CallTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan LongCallTimeout = TimeSpan.FromHours(2);

    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly IHubContext<NodeHub> _hubContext;
    private readonly ActivityLogService _activityLog;
    private readonly ILogger<ServerService> _logger;

    public ServerService(IDbContextFactory<AppDbContext> dbFactory, IHubContext<NodeHub> hubContext,
        ActivityLogService activityLog, ILogger<ServerService> logger)
    {
        _dbFactory = dbFactory;
        _hubContext = hubContext;
        _activityLog = activityLog;
        _logger = logger;
    }

    public async Task<List<ServerDto>> GetAllServersAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Including Node lets ToDto fill NodeName; without it the name falls back to empty.
        var servers = await db.Servers.Include(s => s.Node).OrderBy(s => s.Name).ToListAsync();
        return servers.Select(ToDto).ToList();
    }

    public async Task<ServerDto?> GetServerByIdAsync(Guid id)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var server = await db.Servers.Include(s => s.Node).FirstOrDefaultAsync(s => s.Id == id);
        return server == null ? null : ToDto(server);
    }

    private static ServerDto ToDto(Server s) => new()
    {
        Id = s.Id,
        NodeId = s.NodeId,
        Name = s.Name,
        RelativePath = s.RelativePath,
        Executable = s.Executable,
        Arguments = s.Arguments,
        GameId = s.GameId,
        InstalledVersion = s.InstalledVersion,
        State = s.State,
        ProcessId = s.ProcessId,
        StartedAt = s.StartedAt,
        NodeName = s.Node?.Name ?? string.Empty,
        SteamAppId = s.SteamAppId,
        AutoStart = s.AutoStart,
        ForceWindowsPlatform = s.ForceWindowsPlatform,
        WebhookUrl = s.WebhookUrl,
        NotifyOnStart = s.NotifyOnStart,
        NotifyOnStop = s.NotifyOnStop,
        NotifyOnCrash = s.NotifyOnCrash
    };

    /// <summary>
    /// The node's GameServerLimit (reported by the node's licence) gates creation: null or -1 is
    /// unlimited, 0 allows none. An empty path becomes a folder name made from the server name.
    /// </summary>
    public async Task<Server> CreateServerAsync(Guid nodeId, string name, string relativePath, string executable,
        string arguments, int steamAppId, bool autoStart, string? gameId, string? installedVersion, bool forceWindowsPlatform)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var node = await db.Nodes.FindAsync(nodeId) ?? throw new InvalidOperationException("Node not found.");
        var count = await db.Servers.CountAsync(s => s.NodeId == nodeId);
        // Example: with GameServerLimit 5, a node that already has five servers throws; with four
        // it passes, and the new server makes five.
        if (node.GameServerLimit is not null and not -1 && count >= node.GameServerLimit)
            throw new InvalidOperationException($"Game server limit reached on node '{node.Name}': its licence allows {node.GameServerLimit} server(s) and {count} exist.");

        var server = new Server
        {
            NodeId = nodeId,
            Name = name,
            RelativePath = string.IsNullOrWhiteSpace(relativePath) ? Regex.Replace(name.ToLowerInvariant(), "[^a-z0-9_-]+", "-").Trim('-') + "-" + Guid.NewGuid().ToString("N")[..6] : relativePath,
            Executable = executable,
            Arguments = arguments,
            SteamAppId = steamAppId > 0 ? steamAppId : null,
            AutoStart = autoStart,
            GameId = gameId,
            InstalledVersion = installedVersion,
            ForceWindowsPlatform = forceWindowsPlatform,
            State = ServerState.Stopped
        };
        db.Servers.Add(server);
        await db.SaveChangesAsync();
        await _activityLog.LogAsync("Server Created", "Server", server.Id, server.Name, $"Node {node.Name}, path {server.RelativePath}");

        // The folder is created only when the node is online, and the call's result is ignored, so
        // a server made while its node is offline exists as a row without a folder.
        var connId = NodeHub.GetConnectionForNode(nodeId);
        if (connId != null)
            await CallAsync<bool>(connId, "CreateDirectory", CallTimeout, server.RelativePath);
        return server;
    }

    /// <summary>
    /// On an online node the server is stopped and its folder removed first; an empty path would
    /// name the whole Servers root, so no folder is deleted then.
    /// </summary>
    public async Task<bool> DeleteServerAsync(Guid id)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var server = await db.Servers.FindAsync(id);
        if (server == null) return false;
        var connId = NodeHub.GetConnectionForNode(server.NodeId);
        if (connId != null)
        {
            // The process is killed (graceful false) before its folder is deleted. Both results
            // are ignored, so the row is removed even when a node call fails or times out.
            await CallAsync<bool>(connId, "StopServer", CallTimeout, id, false);
            if (!string.IsNullOrWhiteSpace(server.RelativePath))
                await CallAsync<bool>(connId, "DeleteFile", CallTimeout, server.RelativePath);
        }
        db.Servers.Remove(server);
        await db.SaveChangesAsync();
        await _activityLog.LogAsync("Server Deleted", "Server", id, server.Name);
        return true;
    }

    /// <summary>
    /// Changes only AutoStart and, unlike the settings update, writes no activity log entry.
    /// </summary>
    public async Task<bool> UpdateServerConfigAsync(Guid id, bool autoStart)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var server = await db.Servers.FindAsync(id);
        if (server == null) return false;
        server.AutoStart = autoStart;
        await db.SaveChangesAsync();
        return true;
    }

    /// <summary>
    /// NodeId and RelativePath are not taken from settings, so a server cannot be moved to another
    /// node or folder here.
    /// </summary>
    public async Task<bool> UpdateServerSettingsAsync(Guid id, ServerDto settings)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var server = await db.Servers.FindAsync(id);
        if (server == null) return false;
        server.Name = settings.Name;
        server.Executable = settings.Executable;
        server.Arguments = settings.Arguments;
        server.GameId = settings.GameId;
        server.InstalledVersion = settings.InstalledVersion;
        server.SteamAppId = settings.SteamAppId;
        server.AutoStart = settings.AutoStart;
        server.ForceWindowsPlatform = settings.ForceWindowsPlatform;
        server.WebhookUrl = settings.WebhookUrl;
        server.NotifyOnStart = settings.NotifyOnStart;
        server.NotifyOnStop = settings.NotifyOnStop;
        server.NotifyOnCrash = settings.NotifyOnCrash;
        await db.SaveChangesAsync();
        await _activityLog.LogAsync("Server Settings Updated", "Server", id, server.Name);
        return true;
    }

    public async Task<bool> StartServerAsync(Guid id)
    {
        var (server, connId) = await FindAsync(id);
        if (server == null || connId == null) return false;
        // The executable is given relative to the server folder and is joined to it with forward
        // slashes before it is sent.
        var ok = await CallAsync<bool>(connId, "StartServer", CallTimeout, id,
            PathNormalizer.CombineForward(server.RelativePath, server.Executable), server.Arguments);
        // A false result, whether it came from the node or from a failed or timed-out call, is
        // logged as a failed start.
        await _activityLog.LogAsync(ok ? "Server Start Requested" : "Server Start Failed", "Server", id, server.Name);
        return ok;
    }

    public async Task<bool> StopServerAsync(Guid id, bool graceful = true)
    {
        var (server, connId) = await FindAsync(id);
        if (server == null || connId == null) return false;
        var ok = await CallAsync<bool>(connId, "StopServer", CallTimeout, id, graceful);
        await _activityLog.LogAsync(ok ? "Server Stop Requested" : "Server Stop Failed", "Server", id, server.Name, graceful ? "Graceful" : "Kill");
        return ok;
    }

    public async Task<bool> SendInputAsync(Guid id, string input)
    {
        var (server, connId) = await FindAsync(id);
        if (server == null || connId == null) return false;
        // SendAsync only sends and does not wait for the node, so true means the input was sent,
        // not that it was handled; a send error is not caught here.
        await _hubContext.Clients.Client(connId).SendAsync("SendInput", id, input);
        return true;
    }

    /// <summary>
    /// Without a bucket the node zips the server into its Backups folder; a bucket must sit on the
    /// server's own node, since the node puts the archive into its local bucket store.
    /// </summary>
    public async Task<bool> BackupServerAsync(Guid id, Guid? bucketId = null)
    {
        var (server, connId) = await FindAsync(id);
        if (server == null || connId == null) return false;

        if (bucketId == null)
        {
            // Success is read from the node's reply text: only a message starting with "Backup
            // created" counts, and a failed call's null gives false.
            var message = await CallAsync<string>(connId, "BackupServer", LongCallTimeout, id, server.RelativePath);
            return message?.StartsWith("Backup created") == true;
        }

        await using var db = await _dbFactory.CreateDbContextAsync();
        var bucket = await db.Buckets.FindAsync(bucketId.Value);
        if (bucket == null || bucket.NodeId != server.NodeId)
        {
            _logger.LogWarning("Backup of {ServerId} refused: bucket {BucketId} is missing or on another node", id, bucketId);
            return false;
        }
        // Any non-null reply counts as success; a failed or timed-out call gives null.
        var key = await CallAsync<string?>(connId, "BackupServerToBucket", LongCallTimeout, id, server.RelativePath, bucket.Slug);
        return key != null;
    }

    /// <summary>
    /// An update leaves the stored state alone and never validates; an install shows Installing and
    /// passes validate through.
    /// </summary>
    public Task<bool> UpdateServerAsync(Guid id) => InstallAsync(id, markInstalling: false, validate: false);

    public Task<bool> InstallServerAsync(Guid id, bool validate = false) => InstallAsync(id, markInstalling: true, validate);

    /// <summary>
    /// Steam games go through SteamCMD (the buildid becomes InstalledVersion); the others extract
    /// the repository package named by InstalledVersion.
    /// </summary>
    private async Task<bool> InstallAsync(Guid id, bool markInstalling, bool validate)
    {
        var (server, connId) = await FindAsync(id);
        if (server == null || connId == null) return false;
        // SteamAppId is nullable, so null fails the > 0 test just as 0 does; without a Steam app,
        // a package version is required.
        if (!(server.SteamAppId > 0) && string.IsNullOrEmpty(server.InstalledVersion))
        {
            _logger.LogWarning("Server {ServerId} has neither a Steam app nor a repository package to install", id);
            return false;
        }

        await using var db = await _dbFactory.CreateDbContextAsync();
        // FindAsync loaded the row untracked; attaching it to this context lets the State and
        // InstalledVersion changes below be saved.
        db.Servers.Attach(server);
        // Read from the row as it was loaded at the start, before anything below changes it.
        var previous = server.State;
        if (markInstalling)
        {
            server.State = ServerState.Installing;
            await db.SaveChangesAsync();
        }

        bool ok;
        if (server.SteamAppId > 0)
        {
            // Only a non-null build id counts as success, and only then does it replace
            // InstalledVersion; on failure the old version stays.
            var buildId = await CallAsync<string?>(connId, "InstallSteamApp", LongCallTimeout, id, server.SteamAppId.Value, server.RelativePath, server.ForceWindowsPlatform, validate);
            ok = buildId != null;
            if (ok) server.InstalledVersion = buildId;
        }
        else
        {
            // A server without a GameId is sent as game "custom", with InstalledVersion naming the
            // package.
            ok = await CallAsync<bool>(connId, "InstallFromRepository", LongCallTimeout, id, server.GameId ?? "custom", server.InstalledVersion, server.RelativePath);
        }

        // The node's InstallProgress messages set Installing in the row meanwhile; the state from
        // before the install comes back either way.
        server.State = previous == ServerState.Installing ? ServerState.Stopped : previous;
        // The forced flag writes the restored state even when it equals the tracked value. For
        // example, updating a Running server sets Running again, which change tracking would not
        // see as a change, and the Installing written by progress messages would remain. A row
        // that was already Installing when loaded goes back to Stopped.
        db.Entry(server).Property(s => s.State).IsModified = true;
        await db.SaveChangesAsync();
        // The log detail is InstalledVersion after the install, which for Steam is the new build
        // id when the install succeeded.
        await _activityLog.LogAsync(ok ? "Server Installed" : "Server Install Failed", "Server", id, server.Name, server.InstalledVersion);
        return ok;
    }

    public async Task<List<string>> GetAvailableVersionsAsync(Guid nodeId, string gameId)
    {
        var connId = NodeHub.GetConnectionForNode(nodeId);
        if (connId == null) return [];
        // An offline node and a failed call both give an empty list, so the two cannot be told
        // apart here.
        return await CallAsync<List<string>>(connId, "GetAvailableVersions", CallTimeout, gameId) ?? [];
    }

    /// <summary>Returns exactly "Download started" once sent; completion arrives through DownloadTrackerService.</summary>
    public async Task<string> DownloadToRepositoryAsync(Guid nodeId, string gameId, string url)
    {
        var connId = NodeHub.GetConnectionForNode(nodeId);
        // Failures come back as text rather than as exceptions; callers can tell success only by
        // comparing with the exact success string.
        if (connId == null) return "Node is offline";
        try
        {
            await _hubContext.Clients.Client(connId).SendAsync("DownloadToRepository", gameId, url);
            return "Download started";
        }
        catch (Exception ex)
        {
            return "Failed to start download: " + ex.Message;
        }
    }

    // File manager: paths are relative to the server's folder (server.RelativePath under the node's Servers root).
    public async Task<DirectoryListingDto?> GetDirectoryContentsAsync(Guid id, string path)
    {
        var (server, connId) = await FindAsync(id);
        if (server == null || connId == null) return null;
        // Each file manager path is joined to server.RelativePath before it goes to the node; a
        // failed call gives null.
        return await CallAsync<DirectoryListingDto>(connId, "GetDirectoryContents", CallTimeout, PathNormalizer.CombineForward(server.RelativePath, path));
    }

    public async Task<string?> ReadFileAsync(Guid id, string path)
    {
        var (server, connId) = await FindAsync(id);
        if (server == null || connId == null) return null;
        // Null covers an unknown server, an offline node and a failed read alike.
        return await CallAsync<string>(connId, "ReadFile", CallTimeout, PathNormalizer.CombineForward(server.RelativePath, path));
    }

    public async Task<bool> WriteFileAsync(Guid id, string path, string content)
    {
        var (server, connId) = await FindAsync(id);
        if (server == null || connId == null) return false;
        return await CallAsync<bool>(connId, "WriteFile", CallTimeout, PathNormalizer.CombineForward(server.RelativePath, path), content);
    }

    public async Task<bool> DeleteFileAsync(Guid id, string path)
    {
        var (server, connId) = await FindAsync(id);
        if (server == null || connId == null) return false;
        return await CallAsync<bool>(connId, "DeleteFile", CallTimeout, PathNormalizer.CombineForward(server.RelativePath, path));
    }

    public async Task<bool> CreateDirectoryAsync(Guid id, string path)
    {
        var (server, connId) = await FindAsync(id);
        if (server == null || connId == null) return false;
        return await CallAsync<bool>(connId, "CreateDirectory", CallTimeout, PathNormalizer.CombineForward(server.RelativePath, path));
    }

    private async Task<(Server? Server, string? ConnectionId)> FindAsync(Guid id)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // AsNoTracking means callers that change the row must attach it to their own context, as
        // InstallAsync does.
        var server = await db.Servers.AsNoTracking().FirstOrDefaultAsync(s => s.Id == id);
        if (server == null) return (null, null);
        var connId = NodeHub.GetConnectionForNode(server.NodeId);
        // The row is still returned with a null connection, and every caller then returns its
        // failure value.
        if (connId == null) _logger.LogWarning("Node {NodeId} of server {ServerId} is offline", server.NodeId, id);
        return (server, connId);
    }

    /// <summary>Invokes a node method and waits for its result; a failure or timeout is logged and gives default.</summary>
    private async Task<T?> CallAsync<T>(string connId, string method, TimeSpan timeout, params object?[] args)
    {
        // The token cancels the invocation once the timeout passes; the resulting cancellation is
        // caught below like any other error.
        using var cts = new CancellationTokenSource(timeout);
        try
        {
            // SignalR's InvokeAsync takes each argument separately, so the array is spread by its
            // length; passing it whole would send it as a single array argument. Callers pass one
            // to five arguments, and the default arm sends exactly five.
            return args.Length switch
            {
                1 => await _hubContext.Clients.Client(connId).InvokeAsync<T>(method, args[0], cts.Token),
                2 => await _hubContext.Clients.Client(connId).InvokeAsync<T>(method, args[0], args[1], cts.Token),
                3 => await _hubContext.Clients.Client(connId).InvokeAsync<T>(method, args[0], args[1], args[2], cts.Token),
                4 => await _hubContext.Clients.Client(connId).InvokeAsync<T>(method, args[0], args[1], args[2], args[3], cts.Token),
                _ => await _hubContext.Clients.Client(connId).InvokeAsync<T>(method, args[0], args[1], args[2], args[3], args[4], cts.Token)
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Node call {Method} failed", method);
            // default is false for bool and null for reference types, so, for example, a timed-out
            // CreateDirectory reads as false.
            return default;
        }
    }
}
