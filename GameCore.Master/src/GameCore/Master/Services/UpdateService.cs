/*
 * Reads the update manifest from UpdateSettings:ManifestUrl and uses it in three ways. It compares
 * the manifest's version with the running assembly's, downloads and extracts the Master's own
 * artifact before stopping the host, and sends a node the absolute URL of the node artifact
 * through the hub's UpdateAgent call. In both update paths, artifact URLs are resolved against the
 * manifest URL.
 */
using System.Net.Http.Json;
using GameCore.Master.Data;
using GameCore.Master.Hubs;
using GameCore.Shared.Helpers;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

namespace GameCore.Master.Services;

/// <summary>
/// Checks the update server's manifest, updates the Master in place (extract over the app folder,
/// then stop so the service manager restarts it) and tells nodes to update their agent.
/// </summary>
public class UpdateService
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IConfiguration _config;
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly IHubContext<NodeHub> _hubContext;
    private readonly IHostApplicationLifetime _lifetime;
    private readonly ActivityLogService _activityLog;
    private readonly ILogger<UpdateService> _logger;

    public UpdateService(IHttpClientFactory httpClientFactory, IConfiguration config, IDbContextFactory<AppDbContext> dbFactory,
        IHubContext<NodeHub> hubContext, IHostApplicationLifetime lifetime, ActivityLogService activityLog, ILogger<UpdateService> logger)
    {
        _httpClientFactory = httpClientFactory;
        _config = config;
        _dbFactory = dbFactory;
        _hubContext = hubContext;
        _lifetime = lifetime;
        _activityLog = activityLog;
        _logger = logger;
    }

    /// <summary>
    /// Read at each use, and throws when unset; TriggerNodeUpdateAsync checks the setting first so
    /// it can return a message instead.
    /// </summary>
    private string ManifestUrl => _config["UpdateSettings:ManifestUrl"]
        ?? throw new InvalidOperationException("UpdateSettings:ManifestUrl is not configured");

    private async Task<UpdateManifest> GetManifestAsync()
    {
        var manifest = await _httpClientFactory.CreateClient().GetFromJsonAsync<UpdateManifest>(ManifestUrl);
        // GetFromJsonAsync throws on a non-success status; a body of JSON null gives null and
        // becomes an exception here.
        return manifest ?? throw new InvalidOperationException("The update manifest is empty");
    }

    /// <summary>The manifest when it offers a newer version than the running one, otherwise null.</summary>
    public async Task<UpdateManifest?> CheckForUpdatesAsync()
    {
        var manifest = await GetManifestAsync();
        var current = Version.Parse(typeof(UpdateService).Assembly.GetName().Version!.ToString(3));
        return Version.Parse(manifest.LatestVersion) > current ? manifest : null;
    }

    /// <summary>The Settings page does not catch, so a failure is logged here instead of thrown.</summary>
    public async Task TriggerMasterUpdateAsync()
    {
        try
        {
            var manifest = await GetManifestAsync();
            if (string.IsNullOrEmpty(manifest.MasterArtifactUrl))
                throw new InvalidOperationException("No artifact for the Master in the update manifest");

            var zipPath = Path.Combine(Path.GetTempPath(), $"gamecore-master-{manifest.LatestVersion}.zip");
            // A relative artifact path resolves beside manifest.json, while an absolute URL
            // replaces it. Both streams are closed at the end of these using statements, before
            // extraction reads the file.
            await using (var download = await _httpClientFactory.CreateClient().GetStreamAsync(new Uri(new Uri(ManifestUrl), manifest.MasterArtifactUrl)))
            await using (var file = File.Create(zipPath))
                await download.CopyToAsync(file);

            // If extraction throws, the catch below logs it and the zip stays in the temp folder.
            UpdateArchive.ExtractOver(zipPath, AppContext.BaseDirectory);
            File.Delete(zipPath);
            _logger.LogWarning("Master updated to {Version}; stopping so the service manager restarts it", manifest.LatestVersion);
            await _activityLog.LogAsync("Master Update Installed", "System", null, manifest.LatestVersion);
            // The stop is scheduled one second later and not awaited, so this method returns
            // first.
            _ = Task.Delay(1000).ContinueWith(_ => _lifetime.StopApplication());
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Master update failed");
        }
    }

    /// <summary>Sends UpdateAgent to the node; the result text is shown on the Nodes page.</summary>
    public async Task<string> TriggerNodeUpdateAsync(Guid nodeId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var node = await db.Nodes.FindAsync(nodeId);
        if (node == null) return "Node not found";

        var connectionId = NodeHub.GetConnectionForNode(nodeId);
        if (connectionId == null) return $"Node is offline: {node.Name}";
        // Each check returns text for the Nodes page instead of throwing.
        if (string.IsNullOrEmpty(_config["UpdateSettings:ManifestUrl"])) return "UpdateSettings:ManifestUrl is not configured";

        UpdateManifest manifest;
        try
        {
            manifest = await GetManifestAsync();
        }
        catch (Exception ex)
        {
            return $"Could not read the update manifest: {ex.Message}";
        }
        if (string.IsNullOrEmpty(manifest.NodeArtifactUrl)) return "No artifact for nodes in the update manifest";

        var artifactUrl = new Uri(new Uri(ManifestUrl), manifest.NodeArtifactUrl).ToString();
        using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(5));
        // This call is outside any try, so a node error or the five-minute timeout reaches the
        // caller as an exception rather than as a message.
        var ok = await _hubContext.Clients.Client(connectionId).InvokeAsync<bool>("UpdateAgent", artifactUrl, cts.Token);
        if (!ok) return $"Could not update node {node.Name}";

        // Logged only once the node has returned true.
        await _activityLog.LogAsync("Node Update Started", "Node", node.Id, node.Name, $"Version {manifest.LatestVersion}");
        return $"Node {node.Name} is updating to {manifest.LatestVersion} and will restart";
    }
}
