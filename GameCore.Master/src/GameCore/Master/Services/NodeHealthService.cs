/*
 * Runs a background loop that, after a 10-second startup wait and then every 30 seconds, marks
 * nodes offline when they are flagged online but were last seen over two minutes ago, sending a
 * Discord notice and a NodeStatusChanged broadcast for each.
 */
using GameCore.Master.Data;
using GameCore.Master.Hubs;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

namespace GameCore.Master.Services;

public class NodeHealthService : BackgroundService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<NodeHealthService> _logger;
    private static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan NodeTimeout = TimeSpan.FromMinutes(2);

    public NodeHealthService(IServiceScopeFactory scopeFactory, ILogger<NodeHealthService> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Node Health Service started");

        // Initial delay after startup
        await Task.Delay(TimeSpan.FromSeconds(10), stoppingToken);

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await CheckNodesAsync();
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed so that one failed check does not stop the loop.
                _logger.LogError(ex, "Error checking node health");
            }

            // Cancellation during this delay throws and ends ExecuteAsync.
            await Task.Delay(CheckInterval, stoppingToken);
        }
    }

    private async Task CheckNodesAsync()
    {
        // A fresh scope for each check keeps scoped services, such as the database context,
        // short-lived inside this long-running service.
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        var hubContext = scope.ServiceProvider.GetRequiredService<IHubContext<NodeHub>>();
        var discord = scope.ServiceProvider.GetRequiredService<DiscordWebhookService>();

        // At 12:05 UTC the threshold is 12:03, so a node last seen at 12:02:59 is stale.
        var timeoutThreshold = DateTime.UtcNow - NodeTimeout;
        
        // Find nodes that are online but haven't reported in time
        var staleNodes = await db.Nodes
            .Where(n => n.IsOnline && n.LastSeen < timeoutThreshold)
            .ToListAsync();

        if (staleNodes.Any())
        {
            _logger.LogInformation("Found {Count} stale nodes", staleNodes.Count);

            foreach (var node in staleNodes)
            {
                _logger.LogWarning("Marking node {NodeName} ({NodeId}) as offline (Last seen: {LastSeen})", node.Name, node.Id, node.LastSeen);
                
                node.IsOnline = false;
                await discord.NotifyNodeDisconnectedAsync(node.Name);
                
                // Broadcast update to all clients
                await hubContext.Clients.All.SendAsync("NodeStatusChanged", node.Id, false);
            }

            // One save after the loop persists all the offline flags; if a notification or
            // broadcast throws first, nothing is saved and the same nodes are found again on the
            // next check.
            await db.SaveChangesAsync();
        }
    }
}
