/*
 * Manages storage buckets on the master and mirrors each change to the node that hosts the bucket
 * over SignalR. Create, update and delete first save to the database, then write an activity log
 * entry, then send a message to the node if it currently has a hub connection. Access grants are
 * sent as credential entries: each of a user's active access keys carries that user's permission
 * list for the node's buckets, with the secret decrypted just before sending. A full resync sends
 * a node all of its bucket records plus the credentials of every user assigned to them. A bucket
 * created while its node is offline stays in the database, so a later full resync still delivers
 * it.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using GameCore.Master.Data;
using GameCore.Master.Hubs;
using GameCore.Master.Models;
using GameCore.Shared.DTOs;
using GameCore.Shared.Enums;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

namespace GameCore.Master.Services;

public class BucketService
{
    /// <summary>
    /// Each method opens and disposes its own short-lived context from this factory, so no tracked
    /// entities are shared between calls.
    /// </summary>
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly IHubContext<NodeHub> _hubContext;
    private readonly ILogger<BucketService> _logger;
    private readonly ActivityLogService _activityLog;

    // DNS-style: lowercase alphanumeric + dash + dot, 3-63 chars, no leading/trailing separator.
    private static readonly Regex SlugPattern = new(@"^[a-z0-9][a-z0-9.-]{1,61}[a-z0-9]$", RegexOptions.Compiled);

    // Reserved slugs that would collide with internal/path-routing in the Node front door.
    private static readonly HashSet<string> ReservedSlugs = new(StringComparer.OrdinalIgnoreCase)
    {
        "health", "api", "git", "s3"
    };

    // Dedicated data protection purpose for SecretAccessKey columns.
    private readonly IDataProtector _protector;

    public BucketService(
        IDbContextFactory<AppDbContext> dbFactory,
        IHubContext<NodeHub> hubContext,
        ILogger<BucketService> logger,
        ActivityLogService activityLog,
        IDataProtectionProvider dataProtectionProvider)
    {
        _dbFactory = dbFactory;
        _hubContext = hubContext;
        _logger = logger;
        _activityLog = activityLog;
        // The purpose string isolates these ciphertexts. A protector created with any other
        // purpose, such as the node-credential one, cannot decrypt values stored as
        // SecretAccessKeyProtected.
        _protector = dataProtectionProvider.CreateProtector("GameCore.Master.BucketSecrets");
    }

    /// <summary>
    /// The regex allows only lowercase letters, so an uppercase slug fails before the reserved
    /// check runs. For example, "my-bucket" passes, "ab" fails because the middle part needs at
    /// least one character, "-ab" fails on its first character, and "api" fails as a reserved name.
    /// </summary>
    public static bool IsValidSlug(string slug)
        => SlugPattern.IsMatch(slug) && !ReservedSlugs.Contains(slug);

    public async Task<List<BucketDto>> GetAllAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var buckets = await db.Buckets
            .Include(b => b.Node)
            .ToListAsync();
        return buckets.Select(ToDto).ToList();
    }

    public async Task<List<BucketDto>> GetForNodeAsync(Guid nodeId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var buckets = await db.Buckets
            .Include(b => b.Node)
            .Where(b => b.NodeId == nodeId)
            .ToListAsync();
        return buckets.Select(ToDto).ToList();
    }

    public async Task<BucketDto?> GetByIdAsync(Guid id)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var b = await db.Buckets
            .Include(b => b.Node)
            .FirstOrDefaultAsync(b => b.Id == id);
        return b == null ? null : ToDto(b);
    }

    /// <summary>
    /// This reads b.Node.Name, so every query feeding it must Include(b =&gt; b.Node), as the three
    /// getters above do.
    /// </summary>
    private static BucketDto ToDto(Bucket b)
        => new()
        {
            Id = b.Id,
            NodeId = b.NodeId,
            NodeName = b.Node.Name,
            Name = b.Name,
            Slug = b.Slug,
            CreatedAt = b.CreatedAt,
            IsPublic = b.IsPublic,
            QuotaBytes = b.QuotaBytes,
            UsedBytes = b.UsedBytes
        };

    /// <summary>
    /// Returns null, without saving anything or messaging the node, when the slug is invalid or
    /// already used on that node. Otherwise it returns the saved entity, whose Id has been filled
    /// in by SaveChangesAsync.
    /// </summary>
    public async Task<Bucket?> CreateAsync(Guid nodeId, string name, string slug, bool isPublic = false, long? quotaBytes = null)
    {
        if (!IsValidSlug(slug))
        {
            _logger.LogWarning("Rejected bucket creation: invalid slug '{Slug}'", slug);
            return null;
        }

        await using var db = await _dbFactory.CreateDbContextAsync();

        // Slugs are unique per node (not globally).
        if (await db.Buckets.AnyAsync(b => b.NodeId == nodeId && b.Slug == slug))
        {
            _logger.LogWarning("Rejected bucket creation: slug '{Slug}' already exists on node {NodeId}", slug, nodeId);
            return null;
        }

        var bucket = new Bucket
        {
            NodeId = nodeId,
            Name = name,
            Slug = slug,
            IsPublic = isPublic,
            QuotaBytes = quotaBytes
        };
        db.Buckets.Add(bucket);
        await db.SaveChangesAsync();
        _logger.LogInformation("Created bucket {Slug} on node {NodeId}", slug, nodeId);

        // This runs after SaveChangesAsync because bucket.Id is only read here, once the bucket
        // has been saved.
        await _activityLog.LogAsync("Bucket Created", "Bucket", bucket.Id, bucket.Name, $"Created on node {nodeId}");

        var nodeConnectionId = NodeHub.GetConnectionForNode(nodeId);
        if (nodeConnectionId != null)
        {
            // The node receives the bucket's id, slug, public flag and quota, which are the same
            // fields that BucketRecordDto carries in a full resync.
            await _hubContext.Clients.Client(nodeConnectionId)
                .SendAsync("CreateBucket", bucket.Id, bucket.Slug, bucket.IsPublic, bucket.QuotaBytes);
        }
        else
        {
            _logger.LogWarning("Node {NodeId} is offline; bucket {Slug} will be created on next reconnect resync", nodeId, slug);
        }

        return bucket;
    }

    /// <summary>Allowed updates: Name, IsPublic, QuotaBytes. Slug and NodeId are immutable identifiers.</summary>
    public async Task<bool> UpdateAsync(Guid id, string name, bool isPublic, long? quotaBytes)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var bucket = await db.Buckets.FindAsync(id);
        if (bucket == null) return false;

        // This is computed before the assignments below, because afterwards the values would
        // always be equal. For example, changing only the name from "logs" to "game-logs" leaves
        // metaChanged false, so the node gets no message.
        var metaChanged = bucket.IsPublic != isPublic || bucket.QuotaBytes != quotaBytes;

        bucket.Name = name;
        bucket.IsPublic = isPublic;
        bucket.QuotaBytes = quotaBytes;
        await db.SaveChangesAsync();
        _logger.LogInformation("Updated bucket {BucketId}", id);

        await _activityLog.LogAsync("Bucket Updated", "Bucket", id, bucket.Name);

        if (metaChanged)
        {
            var connId = NodeHub.GetConnectionForNode(bucket.NodeId);
            if (connId != null)
            {
                // Only metadata changed — node should NOT regenerate keys (secrets preserved).
                await _hubContext.Clients.Client(connId)
                    .SendAsync("UpdateBucketMeta", bucket.Id, bucket.Slug, bucket.IsPublic, bucket.QuotaBytes);
            }
        }

        return true;
    }

    public async Task<bool> DeleteAsync(Guid id)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // FindAsync returns the tracked entity, so the property changes or the Remove below are
        // saved by SaveChangesAsync without calling Update.
        var bucket = await db.Buckets.FindAsync(id);
        if (bucket == null) return false;

        // These values are copied before Remove and SaveChangesAsync, so the log entry and the
        // DeleteBucket message do not read from the deleted entity.
        var name = bucket.Name;
        var slug = bucket.Slug;
        var nodeId = bucket.NodeId;
        db.Buckets.Remove(bucket);
        await db.SaveChangesAsync();
        _logger.LogInformation("Deleted bucket {BucketId}", id);

        await _activityLog.LogAsync("Bucket Deleted", "Bucket", id, name);

        var nodeConnectionId = NodeHub.GetConnectionForNode(nodeId);
        if (nodeConnectionId != null)
        {
            await _hubContext.Clients.Client(nodeConnectionId)
                .SendAsync("DeleteBucket", id, slug);
        }

        return true;
    }

    /// <summary>GET all bucket assignments for a specific bucket (with username included).</summary>
    public async Task<List<BucketAssignmentDto>> GetAssignmentsAsync(Guid bucketId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // This is projected in the database query. The Include is not needed for a.User.Username
        // inside Select, because EF translates that access into a join.
        return await db.BucketAssignments
            .Include(a => a.User)
            .Where(a => a.BucketId == bucketId)
            .Select(a => new BucketAssignmentDto
            {
                UserId = a.UserId,
                Username = a.User.Username,
                BucketId = a.BucketId,
                AccessLevel = a.AccessLevel,
                AssignedAt = a.AssignedAt
            })
            .ToListAsync();
    }

    /// <summary>Assign a user to a bucket and push updated credentials for every bucket the user has on the node.</summary>
    public async Task<bool> AssignUserAsync(Guid bucketId, Guid userId, AccessLevel level)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var bucket = await db.Buckets.FindAsync(bucketId);
        if (bucket == null) return false;

        // The key values are passed in the order userId, bucketId, which must match the declared
        // order of BucketAssignment's composite key. Assigning an existing pair only changes its
        // level, so the method acts as an upsert.
        var existing = await db.BucketAssignments.FindAsync(userId, bucketId);
        if (existing != null)
        {
            existing.AccessLevel = level;
        }
        else
        {
            db.BucketAssignments.Add(new BucketAssignment
            {
                UserId = userId,
                BucketId = bucketId,
                AccessLevel = level
            });
        }

        await db.SaveChangesAsync();
        await _activityLog.LogAsync("Bucket Access Granted", "Bucket", bucketId, null, $"User {userId}: {level}");
        // Only this user's entries are sent. Other users' grants on the same node are not rebuilt.
        await PushAccessSyncForUserAsync(bucket.NodeId, userId);
        return true;
    }

    /// <summary>Remove assignment and push updated credentials for this user on this node.</summary>
    public async Task<bool> UnassignUserAsync(Guid bucketId, Guid userId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var bucket = await db.Buckets.FindAsync(bucketId);
        if (bucket == null) return false;

        var assignment = await db.BucketAssignments.FindAsync(userId, bucketId);
        if (assignment == null) return false;

        // Revoking uses a full resync rather than the per-user push. PushAccessSyncForUserAsync
        // sends nothing when the user has no assignments left on the node, so the stale grant
        // would stay on the node.
        db.BucketAssignments.Remove(assignment);
        await db.SaveChangesAsync();
        await _activityLog.LogAsync("Bucket Access Revoked", "Bucket", bucketId, null, $"User {userId}");
        // A full resync replaces every grant on the node, so the removed one is dropped there even
        // when it was the user's last assignment on that node.
        await PushFullResyncAsync(bucket.NodeId);
        return true;
    }

    /// <summary>
    /// Push this user's access entries (secrets + permissions across all their buckets on this node)
    /// to the node over SignalR.
    /// </summary>
    public async Task<bool> PushAccessSyncForUserAsync(Guid nodeId, Guid userId)
    {
        // Returns false only when the node has no connection. It returns true when there was
        // nothing to send, so true does not mean that a message went out.
        var connectionId = NodeHub.GetConnectionForNode(nodeId);
        if (connectionId == null)
        {
            return false;
        }

        await using var db = await _dbFactory.CreateDbContextAsync();
        var entries = await BuildAccessEntriesForUserAsync(db, nodeId, userId);
        if (entries.Count == 0) return true; // nothing to deliver

        await _hubContext.Clients.Client(connectionId)
            .SendAsync("SyncBucketAccess", entries);
        return true;
    }

    /// <summary>
    /// Full resync: buckets that exist on this node + access entries for every user who has buckets here.
    /// Assignments for other nodes' buckets are never included, so remote users' keys are not overwritten.
    /// </summary>
    public async Task PushFullResyncAsync(Guid nodeId)
    {
        var connectionId = NodeHub.GetConnectionForNode(nodeId);
        if (connectionId == null) return;

        await using var db = await _dbFactory.CreateDbContextAsync();

        var buckets = await db.Buckets
            .Where(b => b.NodeId == nodeId)
            .ToListAsync();
        // A node that has no buckets receives no message at all.
        if (buckets.Count == 0) return;

        // The in-memory bucket ids are translated into a SQL IN list. Distinct makes each user's
        // entries get built once, even when that user is assigned to several of the node's
        // buckets.
        var userIds = await db.BucketAssignments
            .Where(a => buckets.Select(b => b.Id).Contains(a.BucketId))
            .Select(a => a.UserId)
            .Distinct()
            .ToListAsync();

        // Ship full bucket metadata first so orphan buckets (in Master DB, missing on node) are created.
        var sync = new BucketFullSyncDto();
        sync.Buckets.AddRange(buckets.Select(b => new BucketRecordDto
        {
            BucketId = b.Id,
            Slug = b.Slug,
            IsPublic = b.IsPublic,
            QuotaBytes = b.QuotaBytes
        }));

        // Each user costs two more queries, one for permissions and one for keys, all run on the
        // same context.
        foreach (var userId in userIds)
            sync.Credentials.AddRange(await BuildAccessEntriesForUserAsync(db, nodeId, userId));

        await _hubContext.Clients.Client(connectionId)
            .SendAsync("SyncAllBucketAccess", sync);
    }

    /// <summary>
    /// A user with permissions but no active keys gets an empty list, just like a user with no
    /// assignments on the node. For example, two active keys and three assigned buckets on the node
    /// give two entries, and both reference the same three-item permission list.
    /// </summary>
    private async Task<List<BucketAccessEntryDto>> BuildAccessEntriesForUserAsync(AppDbContext db, Guid nodeId, Guid userId)
    {
        // Only this user's buckets on this node. Other users' assignments remain in Master DB untouched.
        var permissions = await db.BucketAssignments
            .Include(a => a.Bucket)
            .Where(a => a.UserId == userId && a.Bucket.NodeId == nodeId)
            .Select(a => new BucketPermissionDto
            {
                BucketSlug = a.Bucket.Slug,
                AccessLevel = a.AccessLevel
            })
            .ToListAsync();

        if (permissions.Count == 0)
            return new List<BucketAccessEntryDto>();

        // The keys are not filtered by node. Every active key the user has is sent to each node
        // where the user holds a bucket.
        var keys = await db.BucketAccessKeys
            .Include(k => k.User)
            .Where(k => k.UserId == userId && k.IsActive)
            .ToListAsync();

        // One entry per access key; each entry carries that user's full bucket list on this node.
        return keys.Select(k => new BucketAccessEntryDto
        {
            AccessKeyId = k.AccessKeyId,
            SecretAccessKey = _protector.Unprotect(k.SecretAccessKeyProtected),
            UserId = k.UserId,
            Username = k.User.Username,
            Permissions = permissions
        }).ToList();
    }
}
