/*
 * Keeps a SignalR client connection from the node to the Master's node hub and owns the node's
 * registration on it. StartAsync stores the stopping token and runs ConnectAsync, which retries
 * every 5 s until the hub accepts the connection and then calls RegisterAsync. The Reconnected and
 * Closed events re-enter RegisterAsync and ConnectAsync, so NodeId is refreshed after each outage.
 * RegisterHandlers routes incoming hub messages to a NodeHubHandler. InvokeAsync is the outbound
 * path, used both by RegisterAsync and by the handler.
 */
using System.Reflection;
using GameCore.Shared.DTOs;
using GameCore.Shared.Enums;
using GameCore.Shared.Interfaces;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.SignalR.Client;

namespace GameCore.Node.Services;

/// <summary>
/// The node's SignalR connection to the Master's hub at {Node:MasterUrl}/hubs/node. Registers the node
/// on every (re)connect and dispatches the Master's messages to <see cref="NodeHubHandler"/>.
/// </summary>
public class HubConnectionService : IAsyncDisposable
{
    private readonly IConfiguration _config;
    private readonly ILogger<HubConnectionService> _logger;
    private readonly IServiceProvider _services;
    private readonly HubConnection _connection;
    /// <summary>
    /// Cancellation token from StartAsync. The Closed handler reads it to tell a shutdown from a
    /// lost Master, so it stays default (never cancelled) until StartAsync runs.
    /// </summary>
    private CancellationToken _stoppingToken;

    /// <summary>Guid.Empty until the Master accepted RegisterNode.</summary>
    public Guid NodeId { get; private set; }

    /// <summary>
    /// Builds the connection and wires its lifecycle events and message handlers before any
    /// connect, so no message from the Master can arrive without a handler. Nothing connects here;
    /// StartAsync does that.
    /// </summary>
    public HubConnectionService(IConfiguration config, ILogger<HubConnectionService> logger, IServiceProvider services)
    {
        _config = config;
        _logger = logger;
        _services = services;
        var masterUrl = (config["Node:MasterUrl"] ?? "http://127.0.0.1:5000").TrimEnd('/');
        _connection = new HubConnectionBuilder()
            .WithUrl($"{masterUrl}/hubs/node")
            .WithAutomaticReconnect()
            .Build();

        // Only logs. While the client retries on its own, NodeId keeps its old value and
        // InvokeAsync drops messages, because the state is not Connected.
        _connection.Reconnecting += ex =>
        {
            _logger.LogWarning("Connection to the Master lost ({Error}); reconnecting...", ex?.Message);
            return Task.CompletedTask;
        };
        // After an automatic reconnect the node registers again, so the Master sees the new
        // connection and NodeId is replaced with the new answer.
        _connection.Reconnected += _ => RegisterAsync();
        // Automatic reconnect gives up after a few tries; a Master that is down longer is then
        // waited for by the same loop as the first connect.
        _connection.Closed += async ex =>
        {
            // Cleared first, so readers of NodeId see the node as unregistered while disconnected,
            // including during shutdown.
            NodeId = Guid.Empty;
            // A cancelled stopping token means the host is shutting down, so no reconnect loop is
            // started.
            if (_stoppingToken.IsCancellationRequested) return;
            _logger.LogWarning("Connection to the Master closed ({Error})", ex?.Message);
            await ConnectAsync(_stoppingToken);
        };
        // The handler receives the service provider rather than resolved services and looks them
        // up only when a message arrives, so building it here does not require those services to
        // exist yet.
        RegisterHandlers(new NodeHubHandler(services, config, services.GetRequiredService<ILogger<NodeHubHandler>>()));
    }

    /// <summary>Connects (retrying while no Master answers) and registers the node.</summary>
    public Task StartAsync(CancellationToken stoppingToken)
    {
        // Stored for the Closed handler, which restarts ConnectAsync with this same token.
        _stoppingToken = stoppingToken;
        return ConnectAsync(stoppingToken);
    }

    /// <summary>
    /// Loops until StartAsync on the connection succeeds or ct is cancelled. RegisterAsync catches
    /// its own failures, so a connected but refused node still leaves the loop. Example: with a
    /// Master down for 12 s and each attempt failing at once, attempts 1, 2 and 3 fail with 5 s
    /// waits between them, and attempt 4, at about 15 s, connects.
    /// </summary>
    private async Task ConnectAsync(CancellationToken ct)
    {
        for (var attempt = 1; !ct.IsCancellationRequested; attempt++)
        {
            try
            {
                await _connection.StartAsync(ct);
                _logger.LogInformation("Connected to the Master hub");
                await RegisterAsync();
                return;
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                _logger.LogWarning("Cannot connect to the Master (attempt {Attempt}): {Error}; retrying in 5 s", attempt, ex.Message);
                // Cancellation during the wait ends the loop quietly instead of surfacing an
                // exception to the caller of StartAsync.
                try { await Task.Delay(TimeSpan.FromSeconds(5), ct); } catch (OperationCanceledException) { return; }
            }
            catch (OperationCanceledException) { return; }
        }
    }

    /// <summary>
    /// Sends RegisterNode with the API key, the OS and the root directory, then reports the
    /// version, the API URL and the licence limit. Every exception is logged, not thrown, because
    /// this runs from the Reconnected event and from ConnectAsync, which treats its return as done
    /// whether or not the Master accepted the node.
    /// </summary>
    private async Task RegisterAsync()
    {
        try
        {
            var root = _config["Node:RootDirectory"] ?? "/opt/GameCore";
            var os = OperatingSystem.IsWindows() ? OperatingSystemType.Windows : OperatingSystemType.Linux;
            // A missing key is sent as an empty string, and an empty Guid in the answer is treated
            // as refusal.
            NodeId = await _connection.InvokeAsync<Guid>(nameof(INodeClient.RegisterNode), _config["Node:ApiKey"] ?? "", os, root);
            if (NodeId == Guid.Empty)
            {
                _logger.LogError("The Master REFUSED this node: Node:ApiKey matches no registered node. Copy the key from the Master's Nodes page.");
                return;
            }
            _logger.LogInformation("Registered with the Master as node {NodeId}", NodeId);

            var version = Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "1.0.0";
            // As set by LicensingService, null means unlimited and 0 means no verified licence.
            // The value sent is whatever the service holds at the moment of registration.
            var limit = _services.GetRequiredService<LicensingService>().GameServerLimit;
            await InvokeAsync("ReportNodeInfo", NodeId, version, GetApiUrl(), limit);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Registering with the Master failed");
        }
    }

    private string GetApiUrl()
    {
        var publicUrl = _config["Node:PublicUrl"];
        if (!string.IsNullOrEmpty(publicUrl)) return publicUrl.TrimEnd('/');
        var address = _services.GetService<IServer>()?.Features.Get<IServerAddressesFeature>()?.Addresses.FirstOrDefault()
            ?? _config["urls"]?.Split(';').FirstOrDefault();
        return address?.TrimEnd('/') ?? "";
    }

    /// <summary>Sends a message to the Master; logs and returns when not connected. Never throws.</summary>
    public async Task InvokeAsync(string method, params object?[] args)
    {
        // Messages are not queued. Anything sent while disconnected or reconnecting is dropped
        // after a debug log.
        if (_connection.State != HubConnectionState.Connected)
        {
            _logger.LogDebug("Not connected to the Master; {Method} not sent", method);
            return;
        }
        try
        {
            // SendCoreAsync does not wait for a result from the Master, so this only confirms the
            // message was sent. Send errors are logged at warning level and swallowed.
            await _connection.SendCoreAsync(method, args);
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Sending {Method} to the Master failed: {Error}", method, ex.Message);
        }
    }

    /// <summary>
    /// Errors are logged at debug level and swallowed. The Closed event fires afterwards, so the
    /// token given to StartAsync must already be cancelled, or the Closed handler starts connecting
    /// again.
    /// </summary>
    public async Task StopAsync()
    {
        try { await _connection.StopAsync(); } catch (Exception ex) { _logger.LogDebug(ex, "Stopping the hub connection failed"); }
    }

    public ValueTask DisposeAsync() => _connection.DisposeAsync();

    /// <summary>
    /// Each On call binds a hub method name to a handler method. When the last type argument is a
    /// result type, the handler's return value goes back to the Master as the invocation result.
    /// For example, On&lt;Guid, bool, bool&gt; for StopServer takes a Guid and a bool and answers
    /// with a bool. The nameof names must match the method names the Master invokes.
    /// </summary>
    private void RegisterHandlers(NodeHubHandler h)
    {
        // INodeHub (results go back to the Master's InvokeAsync<T>)
        _connection.On<Guid, string, string, bool>(nameof(INodeHub.StartServer), (id, exe, args) => h.StartServer(id, exe, args));
        _connection.On<Guid, bool, bool>(nameof(INodeHub.StopServer), (id, graceful) => h.StopServer(id, graceful));
        _connection.On<Guid, bool>(nameof(INodeHub.RestartServer), id => h.RestartServer(id));
        _connection.On<Guid, string>(nameof(INodeHub.SendInput), (id, input) => h.SendInput(id, input));
        _connection.On<string, DirectoryListingDto>(nameof(INodeHub.GetDirectoryContents), p => h.GetDirectoryContents(p));
        _connection.On<string, string>(nameof(INodeHub.ReadFile), p => h.ReadFile(p));
        _connection.On<string, string, bool>(nameof(INodeHub.WriteFile), (p, c) => h.WriteFile(p, c));
        _connection.On<string, bool>(nameof(INodeHub.DeleteFile), p => h.DeleteFile(p));
        _connection.On<string, bool>(nameof(INodeHub.CreateDirectory), p => h.CreateDirectory(p));
        _connection.On<SystemMetricsDto>(nameof(INodeHub.GetSystemMetrics), () => h.GetSystemMetrics());
        _connection.On<int, string, string?, bool>(nameof(INodeHub.InstallGame), (app, path, login) => h.InstallGame(app, path, login));
        _connection.On<int, string, bool>(nameof(INodeHub.UpdateGame), (app, path) => h.UpdateGame(app, path));
        _connection.On<Guid, string, string>(nameof(INodeHub.BackupServer), (id, path) => h.BackupServer(id, path));

        // Game installs, repository packages, backups into buckets, agent update
        _connection.On<Guid, int, string, bool, bool, string?>(nameof(h.InstallSteamApp), (id, app, path, win, validate) => h.InstallSteamApp(id, app, path, win, validate));
        // From here the names come from NodeHubHandler's own methods, so renaming one there
        // changes the message name the Master must send.
        _connection.On<string, List<string>>(nameof(h.GetAvailableVersions), g => h.GetAvailableVersions(g));
        _connection.On<string, string>(nameof(h.DownloadToRepository), (g, url) => h.DownloadToRepository(g, url));
        _connection.On<Guid, string, string, string, bool>(nameof(h.InstallFromRepository), (id, g, f, path) => h.InstallFromRepository(id, g, f, path));
        _connection.On<Guid, string, string, string?>(nameof(h.BackupServerToBucket), (id, path, slug) => h.BackupServerToBucket(id, path, slug));
        _connection.On<string, bool>(nameof(h.UpdateAgent), url => h.UpdateAgent(url));

        // Buckets and Git repositories (node-storage services)
        _connection.On<Guid, string, bool, long?>(nameof(h.CreateBucket), (id, slug, pub, quota) => h.CreateBucket(id, slug, pub, quota));
        _connection.On<Guid, string, bool, long?>(nameof(h.UpdateBucketMeta), (id, slug, pub, quota) => h.UpdateBucketMeta(id, slug, pub, quota));
        _connection.On<Guid, string>(nameof(h.DeleteBucket), (id, slug) => h.DeleteBucket(id, slug));
        _connection.On<List<BucketAccessEntryDto>>(nameof(h.SyncBucketAccess), e => h.SyncBucketAccess(e));
        _connection.On<BucketFullSyncDto>(nameof(h.SyncAllBucketAccess), s => h.SyncAllBucketAccess(s));
        _connection.On<Guid, string, string, bool>(nameof(h.CreateGitRepo), (id, slug, branch, priv) => h.CreateGitRepo(id, slug, branch, priv));
        _connection.On<Guid, string, string, string?, string?>(nameof(h.ImportGitRepo), (id, slug, url, user, pass) => h.ImportGitRepo(id, slug, url, user, pass));
        _connection.On<Guid, string, string, string, bool>(nameof(h.ForkGitRepo), (id, slug, src, branch, priv) => h.ForkGitRepo(id, slug, src, branch, priv));
        _connection.On<Guid, string>(nameof(h.DeleteGitRepo), (id, slug) => h.DeleteGitRepo(id, slug));
        _connection.On<GitAccessSyncDto>(nameof(h.SyncGitAccess), s => h.SyncGitAccess(s));
        _connection.On<GitFullSyncDto>(nameof(h.SyncAllGitAccess), s => h.SyncAllGitAccess(s));
        _connection.On<string>(nameof(h.RevokeGitAccessToken), t => h.RevokeGitAccessToken(t));
        _connection.On<Guid, bool>(nameof(h.NodeStatusChanged), (id, online) => h.NodeStatusChanged(id, online));
    }
}
