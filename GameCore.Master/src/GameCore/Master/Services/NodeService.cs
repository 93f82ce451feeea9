/*
 * Reads node rows into DTOs that combine stored fields, per-node server counts and the live
 * metrics NodeHub keeps in memory. Nodes are added or removed with an activity log entry for each,
 * and registration is checked against LicensingService.NodeLimit at the moment of the call.
 */
using System.Security.Cryptography;
using GameCore.Master.Data;
using GameCore.Master.Hubs;
using GameCore.Master.Models;
using GameCore.Shared.DTOs;
using Microsoft.EntityFrameworkCore;

namespace GameCore.Master.Services;

/// <summary>
/// Node rows for the pages: listing with server counts and the latest metrics the hub holds, and
/// registration under the licence's NodeLimit.
/// </summary>
public class NodeService
{
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly LicensingService _licensing;
    private readonly ActivityLogService _activityLog;

    public NodeService(IDbContextFactory<AppDbContext> dbFactory, LicensingService licensing, ActivityLogService activityLog)
    {
        _dbFactory = dbFactory;
        _licensing = licensing;
        _activityLog = activityLog;
    }

    public async Task<List<NodeDto>> GetAllNodesAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var nodes = await db.Nodes.OrderBy(n => n.Name).ToListAsync();
        // One grouped query counts servers per node; a node without servers has no dictionary
        // entry, so GetValueOrDefault gives 0.
        var counts = await db.Servers.GroupBy(s => s.NodeId).Select(g => new { g.Key, Count = g.Count() })
            .ToDictionaryAsync(g => g.Key, g => g.Count);
        return nodes.Select(n => ToDto(n, counts.GetValueOrDefault(n.Id))).ToList();
    }

    public async Task<NodeDto?> GetNodeByIdAsync(Guid id)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var node = await db.Nodes.FindAsync(id);
        // The server count is queried only when the node exists.
        return node == null ? null : ToDto(node, await db.Servers.CountAsync(s => s.NodeId == id));
    }

    /// <summary>
    /// Metrics come from NodeHub's in-memory state, not from the database.
    /// </summary>
    private static NodeDto ToDto(Node n, int serverCount) => new()
    {
        Id = n.Id,
        Name = n.Name,
        OS = n.OS,
        Version = n.Version,
        IsOnline = n.IsOnline,
        LastSeen = n.LastSeen,
        RootDirectory = n.RootDirectory,
        ServerCount = serverCount,
        GameServerLimit = n.GameServerLimit,
        Metrics = NodeHub.GetLatestMetrics(n.Id),
        SteamUsername = n.SteamUsername
    };

    /// <summary>
    /// The returned row carries the generated ApiKey, which the Nodes page shows once. Null or -1
    /// as NodeLimit is unlimited.
    /// </summary>
    public async Task<Node> CreateNodeAsync(string name)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var limit = _licensing.NodeLimit;
        var count = await db.Nodes.CountAsync();
        // Example: with a limit of 3, three registered nodes throw and two pass. Null and -1 skip
        // the check; a limit of 0, as set before a licence is verified valid, rejects every new
        // node, since any count is at least 0.
        if (limit is not null and not -1 && count >= limit)
            throw new InvalidOperationException($"Node limit reached: your licence allows {limit} node(s) and {count} are registered.");

        // 32 random bytes as lowercase hex give a 64-character key.
        var node = new Node { Name = name, ApiKey = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant() };
        db.Nodes.Add(node);
        await db.SaveChangesAsync();
        await _activityLog.LogAsync("Node Created", "Node", node.Id, node.Name);
        return node;
    }

    public async Task<bool> DeleteNodeAsync(Guid id)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var node = await db.Nodes.FindAsync(id);
        if (node == null) return false;
        // Only the node row is removed here; the node itself is not contacted.
        db.Nodes.Remove(node);
        await db.SaveChangesAsync();
        await _activityLog.LogAsync("Node Deleted", "Node", id, node.Name);
        return true;
    }
}
