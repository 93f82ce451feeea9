using System.Text.Json;
using GameCore.Shared.DTOs;

namespace GameCore.Node.Services;

/// <summary>
/// The node's copy of what the Master pushes about buckets: bucket metadata by slug and access
/// keys by access key id. Kept in one JSON file under the S3 root (in the ".gcmeta" folder, which
/// no bucket slug can name), so a restart keeps it.
/// </summary>
public class BucketAccessCacheService
{
    private readonly S3Service _s3;
    private readonly ILogger<BucketAccessCacheService> _logger;
    private readonly SemaphoreSlim _lock = new(1, 1);
    private readonly string _cachePath;

    private Dictionary<string, BucketRecordDto> _buckets = new(StringComparer.Ordinal);
    private Dictionary<string, BucketAccessEntryDto> _keys = new(StringComparer.Ordinal);

    public BucketAccessCacheService(S3Service s3, ILogger<BucketAccessCacheService> logger)
    {
        _s3 = s3;
        _logger = logger;
        _cachePath = Path.Combine(s3.BucketsRoot, S3Service.MetaFolderName, "access.json");
    }

    public async Task LoadAsync()
    {
        Directory.CreateDirectory(_s3.BucketsRoot);
        if (!File.Exists(_cachePath)) return;
        var sync = JsonSerializer.Deserialize<BucketFullSyncDto>(await File.ReadAllTextAsync(_cachePath)) ?? new BucketFullSyncDto();
        _buckets = sync.Buckets.ToDictionary(b => b.Slug, StringComparer.Ordinal);
        _keys = sync.Credentials.ToDictionary(k => k.AccessKeyId, StringComparer.Ordinal);
        _logger.LogInformation("Loaded {Buckets} bucket(s) and {Keys} access key(s) from cache", _buckets.Count, _keys.Count);
    }

    public bool TryGetBucketMeta(string slug, out BucketRecordDto? meta) => _buckets.TryGetValue(slug, out meta);

    public bool TryGetAccessKey(string accessKeyId, out BucketAccessEntryDto? entry) => _keys.TryGetValue(accessKeyId, out entry);

    /// <summary>CreateBucket and UpdateBucketMeta: stores the metadata and makes sure the folder exists.</summary>
    public async Task ApplyBucketAsync(Guid bucketId, string slug, bool isPublic, long? quotaBytes)
    {
        await _s3.CreateBucketAsync(slug);
        await UpdateAsync((buckets, _) => buckets[slug] = new BucketRecordDto { BucketId = bucketId, Slug = slug, IsPublic = isPublic, QuotaBytes = quotaBytes });
    }

    public async Task RemoveBucketAsync(Guid bucketId, string slug)
    {
        await _s3.DeleteBucketAsync(slug, force: true);
        await UpdateAsync((buckets, keys) =>
        {
            buckets.Remove(slug);
            // Grants on the deleted slug must not carry over to a later bucket of the same name.
            foreach (var entry in keys.Values)
                entry.Permissions = entry.Permissions.Where(p => p.BucketSlug != slug).ToList();
        });
    }

    /// <summary>
    /// SyncBucketAccess: the message holds every active key of the users it names, so all keys
    /// held for those users are replaced; a key left out (revoked) is forgotten.
    /// </summary>
    public Task SyncAccessAsync(List<BucketAccessEntryDto> entries) => UpdateAsync((_, keys) =>
    {
        var users = entries.Select(e => e.UserId).ToHashSet();
        foreach (var stale in keys.Values.Where(k => users.Contains(k.UserId)).ToList())
            keys.Remove(stale.AccessKeyId);
        foreach (var entry in entries)
            keys[entry.AccessKeyId] = entry;
    });

    /// <summary>SyncAllBucketAccess: replaces everything and creates bucket folders missing on disk.</summary>
    public async Task SyncAllAsync(BucketFullSyncDto sync)
    {
        foreach (var bucket in sync.Buckets)
            if (!await _s3.BucketExistsAsync(bucket.Slug))
                await _s3.CreateBucketAsync(bucket.Slug);

        await UpdateAsync((buckets, keys) =>
        {
            buckets.Clear();
            keys.Clear();
            foreach (var bucket in sync.Buckets) buckets[bucket.Slug] = bucket;
            foreach (var entry in sync.Credentials) keys[entry.AccessKeyId] = entry;
        });
    }

    private async Task UpdateAsync(Action<Dictionary<string, BucketRecordDto>, Dictionary<string, BucketAccessEntryDto>> change)
    {
        await _lock.WaitAsync();
        try
        {
            // Changes are applied to copies and swapped in, so readers never see a half-updated map.
            var buckets = new Dictionary<string, BucketRecordDto>(_buckets, StringComparer.Ordinal);
            var keys = new Dictionary<string, BucketAccessEntryDto>(_keys, StringComparer.Ordinal);
            change(buckets, keys);
            _buckets = buckets;
            _keys = keys;
            var sync = new BucketFullSyncDto { Buckets = buckets.Values.ToList(), Credentials = keys.Values.ToList() };
            Directory.CreateDirectory(Path.GetDirectoryName(_cachePath)!);
            var tmp = _cachePath + ".tmp";
            await File.WriteAllTextAsync(tmp, JsonSerializer.Serialize(sync));
            File.Move(tmp, _cachePath, overwrite: true);
        }
        finally
        {
            _lock.Release();
        }
    }
}
