/*
 * Issues, revokes and lists personal access tokens for Git, storing only a SHA-256 hex hash of
 * each token and telling nodes about changes over the NodeHub SignalR hub. Creation and revocation
 * each save through a fresh context from the factory, write an activity log entry, then have
 * GitRepoService push access data for every repo the token's user is assigned to. Revocation also
 * sends the token's hash to each connected node hosting one of those repos.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using GameCore.Master.Data;
using GameCore.Master.Hubs;
using GameCore.Master.Models;
using GameCore.Shared.DTOs;

namespace GameCore.Master.Services;

public class GitAccessTokenService
{
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly IHubContext<NodeHub> _hubContext;
    private readonly ILogger<GitAccessTokenService> _logger;
    private readonly ActivityLogService _activityLog;
    private readonly GitRepoService _gitRepoService;

    public GitAccessTokenService(
        IDbContextFactory<AppDbContext> dbFactory,
        IHubContext<NodeHub> hubContext,
        ILogger<GitAccessTokenService> logger,
        ActivityLogService activityLog,
        GitRepoService gitRepoService)
    {
        _dbFactory = dbFactory;
        _hubContext = hubContext;
        _logger = logger;
        _activityLog = activityLog;
        _gitRepoService = gitRepoService;
    }

    /// <summary>
    /// Lowercase hex of SHA-256 over the UTF-8 bytes gives 64 characters, and the same raw token
    /// always maps to the same stored TokenHash.
    /// </summary>
    private static string HashToken(string rawToken)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(rawToken));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    public async Task<(GitAccessToken Token, string RawToken)?> CreateTokenAsync(Guid userId, string name, DateTime? expiresAt)
    {
        // The 20 random bytes become 40 lowercase hex characters after the gcpat_ prefix, 46
        // characters in total; only the hash of this value goes into the database.
        var rawToken = "gcpat_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(20)).ToLowerInvariant();
        await using var db = await _dbFactory.CreateDbContextAsync();
        var token = new GitAccessToken
        {
            UserId = userId,
            Name = name,
            TokenHash = HashToken(rawToken),
            ExpiresAt = expiresAt
        };
        db.GitAccessTokens.Add(token);
        await db.SaveChangesAsync();
        _logger.LogInformation("Created Git access token '{Name}' for user {UserId}", name, userId);
        await _activityLog.LogAsync("Git Token Created", "GitAccessToken", token.Id, name, userId: userId);
        await NotifyTokenChangedAsync(userId);
        // The caller gets the only copy of the raw token; later reads expose just the DTO fields.
        return (token, rawToken);
    }

    public async Task<bool> RevokeTokenAsync(Guid tokenId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var token = await db.GitAccessTokens.FindAsync(tokenId);
        // Returns false for an unknown id; an already revoked token is marked again and still
        // triggers logging and node notifications.
        if (token == null) return false;
        token.IsRevoked = true;
        await db.SaveChangesAsync();
        _logger.LogInformation("Revoked Git access token {TokenId}", tokenId);
        await _activityLog.LogAsync("Git Token Revoked", "GitAccessToken", tokenId, token.Name, userId: token.UserId);
        // Node ids of repos assigned to the token's owner, deduplicated so each node receives the
        // revocation once.
        var nodeIds = await db.GitRepoAssignments
            .Where(a => a.UserId == token.UserId)
            .Join(db.GitRepos, a => a.RepoId, r => r.Id, (a, r) => r.NodeId)
            .Distinct()
            .ToListAsync();
        foreach (var nodeId in nodeIds)
        {
            var connId = NodeHub.GetConnectionForNode(nodeId);
            // Nodes without a live hub connection are skipped and get no RevokeGitAccessToken
            // message.
            if (connId != null)
                await _hubContext.Clients.Client(connId).SendAsync("RevokeGitAccessToken", token.TokenHash);
        }
        // Push updated access.json to all affected nodes
        await NotifyTokenChangedAsync(token.UserId);
        return true;
    }

    public async Task<List<GitAccessTokenDto>> GetForUserAsync(Guid userId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var tokens = await db.GitAccessTokens
            .Where(t => t.UserId == userId)
            .Include(t => t.User)
            .ToListAsync();
        // ToDto reads t.User.Username, so the Include above is needed for the user to be loaded.
        return tokens.Select(ToDto).ToList();
    }

    public async Task<List<GitAccessTokenDto>> GetAllAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var tokens = await db.GitAccessTokens
            .Include(t => t.User)
            .ToListAsync();
        return tokens.Select(ToDto).ToList();
    }

    private static GitAccessTokenDto ToDto(GitAccessToken t) => new()
    {
        Id = t.Id,
        UserId = t.UserId,
        Username = t.User.Username,
        Name = t.Name,
        CreatedAt = t.CreatedAt,
        LastUsedAt = t.LastUsedAt,
        ExpiresAt = t.ExpiresAt,
        IsRevoked = t.IsRevoked,
    };

    /// <summary>
    /// Push updated access.json to all nodes hosting any repo the user is assigned to.
    /// Used after token creation and revocation.
    /// </summary>
    private async Task NotifyTokenChangedAsync(Guid userId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Each assigned repo has its access data pushed again, one at a time, each push awaited in
        // turn.
        var repoIds = await db.GitRepoAssignments
            .Where(a => a.UserId == userId)
            .Select(a => a.RepoId)
            .ToListAsync();

        foreach (var repoId in repoIds)
            await _gitRepoService.PushAccessSyncAsync(repoId);
    }
}
