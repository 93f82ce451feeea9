/*
 * Lists, creates and deactivates a user's S3-style access keys, storing each secret only in
 * protected form. Creating or deactivating a key saves the row, writes an activity log entry, then
 * pushes the change through BucketService to every node holding one of the user's buckets. A new
 * key gets a per-user sync; a deactivation gets a full resync of each node.
 */
using System.Security.Cryptography;
using GameCore.Master.Data;
using GameCore.Master.Models;
using GameCore.Shared.DTOs;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;

namespace GameCore.Master.Services;

/// <summary>
/// A user's S3 access keys. The secret is returned once at creation and otherwise kept only
/// protected; every change is pushed to the nodes where the user has buckets.
/// </summary>
public class BucketAccessKeyService
{
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly BucketService _bucketService;
    private readonly ActivityLogService _activityLog;
    private readonly IDataProtector _protector;

    public BucketAccessKeyService(IDbContextFactory<AppDbContext> dbFactory, BucketService bucketService,
        ActivityLogService activityLog, IDataProtectionProvider dataProtectionProvider)
    {
        _dbFactory = dbFactory;
        _bucketService = bucketService;
        _activityLog = activityLog;
        // Protected values can be unprotected only by a protector created with this same purpose
        // string, so any code reading SecretAccessKeyProtected must use it too.
        _protector = dataProtectionProvider.CreateProtector("GameCore.Master.BucketSecrets");
    }

    public async Task<List<BucketAccessKeyDto>> GetForUserAsync(Guid userId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Inactive keys are listed as well, newest first; the DTO carries no secret, protected or
        // not.
        return await db.BucketAccessKeys.Where(k => k.UserId == userId).OrderByDescending(k => k.CreatedAt)
            .Select(k => new BucketAccessKeyDto
            {
                Id = k.Id, AccessKeyId = k.AccessKeyId, Label = k.Label,
                CreatedAt = k.CreatedAt, LastUsedAt = k.LastUsedAt, IsActive = k.IsActive
            })
            .ToListAsync();
    }

    public async Task<(BucketAccessKey Key, string Secret)?> CreateKeyAsync(Guid userId, string? label)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        if (await db.Users.FindAsync(userId) == null) return null;

        // AWS-style shapes: a 20-character key id and a 40-character secret.
        var secret = Convert.ToBase64String(RandomNumberGenerator.GetBytes(30));
        // The sizes give the shapes above: "GC" plus 9 random bytes as 18 hex digits makes 20
        // characters, and 30 bytes in base64 make 40 characters with no padding, since 30 divides
        // by 3.
        var key = new BucketAccessKey
        {
            UserId = userId,
            AccessKeyId = "GC" + Convert.ToHexString(RandomNumberGenerator.GetBytes(9)),
            SecretAccessKeyProtected = _protector.Protect(secret),
            Label = label
        };
        db.BucketAccessKeys.Add(key);
        await db.SaveChangesAsync();
        await _activityLog.LogAsync("Access Key Created", "BucketAccessKey", key.Id, key.AccessKeyId, userId: userId);
        await PushToNodesAsync(userId, fullResync: false);
        return (key, secret);
    }

    public async Task<bool> DeactivateKeyAsync(Guid keyId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var key = await db.BucketAccessKeys.FindAsync(keyId);
        if (key == null) return false;
        // The row stays and is only flagged; deactivating a key that is already inactive still
        // returns true, logs again and resyncs again.
        key.IsActive = false;
        await db.SaveChangesAsync();
        await _activityLog.LogAsync("Access Key Revoked", "BucketAccessKey", key.Id, key.AccessKeyId, userId: key.UserId);
        // A user-level sync sends nothing once no active key is left, so the node would keep the
        // revoked one; a full resync replaces the node's credentials instead.
        await PushToNodesAsync(key.UserId, fullResync: true);
        return true;
    }

    private async Task PushToNodesAsync(Guid userId, bool fullResync)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Nodes come from the user's bucket assignments, deduplicated so that a node holding
        // several of the user's buckets is pushed once; with no assignments nothing is pushed.
        // Pushes run one node at a time, after the database change is saved.
        var nodeIds = await db.BucketAssignments.Where(a => a.UserId == userId)
            .Select(a => a.Bucket.NodeId).Distinct().ToListAsync();
        foreach (var nodeId in nodeIds)
        {
            if (fullResync) await _bucketService.PushFullResyncAsync(nodeId);
            else await _bucketService.PushAccessSyncForUserAsync(nodeId, userId);
        }
    }
}
