using GameCore.Master.Data;
using GameCore.Master.Models;
using Microsoft.EntityFrameworkCore;

namespace GameCore.Master.Services;

/// <summary>
/// Audit trail shown on /admin/activity. An entry without a user shows as "System".
/// </summary>
public class ActivityLogService
{
    private readonly IDbContextFactory<AppDbContext> _dbFactory;

    public ActivityLogService(IDbContextFactory<AppDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    public async Task LogAsync(string action, string resourceType, Guid? resourceId = null, string? resourceName = null,
        string? details = null, Guid? userId = null)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var username = userId.HasValue ? (await db.Users.FindAsync(userId.Value))?.Username : null;
        db.ActivityLogs.Add(new ActivityLog
        {
            UserId = userId,
            Username = username,
            Action = action,
            EntityType = resourceType,
            EntityId = resourceId,
            EntityName = resourceName,
            Details = details
        });
        await db.SaveChangesAsync();
    }

    public async Task<List<ActivityLog>> GetRecentAsync(int count)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        return await db.ActivityLogs.OrderByDescending(l => l.CreatedAt).Take(count).ToListAsync();
    }
}
