using GameCore.Master.Data;
using GameCore.Master.Models;
using Microsoft.EntityFrameworkCore;

namespace GameCore.Master.Services;

/// <summary>
/// Key/value settings kept in the database (Discord webhook and notification toggles).
/// </summary>
public class SettingsService
{
    private readonly IDbContextFactory<AppDbContext> _dbFactory;

    public SettingsService(IDbContextFactory<AppDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    /// <summary>Null when the key was never set.</summary>
    public async Task<string?> GetValueAsync(string key)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        return (await db.Settings.FindAsync(key))?.Value;
    }

    public async Task SetValueAsync(string key, string? value)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var setting = await db.Settings.FindAsync(key);
        if (setting == null) db.Settings.Add(new Setting { Key = key, Value = value });
        else setting.Value = value;
        await db.SaveChangesAsync();
    }
}
