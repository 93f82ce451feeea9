/*
 * Serves an S3-style object store from the local disk, with one directory per bucket under
 * BucketsRoot and one file per object key. Each object has a JSON metadata sidecar under the
 * bucket's .gcmeta folder, in a tree that mirrors the key's path. A running byte total per bucket
 * is cached in .gcmeta/usage.total and guarded by one semaphore shared by every bucket. Writes and
 * deletes first read a baseline total, change the object files, and then apply the size difference
 * to that total. Listing walks the bucket tree, skips .gcmeta, sorts keys ordinally and pages with
 * the last key taken as the continuation token.
 */
using GameCore.Shared.Helpers;
using Microsoft.Extensions.Logging;
using System.Security.Cryptography;
using System.Text.Json;

namespace GameCore.Node.Services;

public class S3Service
{
    private readonly ILogger<S3Service> _logger;
    /// <summary>
    /// A SemaphoreSlim is not reentrant, so nothing that runs while holding it may call
    /// GetUsedBytesAsync or AdjustUsageAsync. RecomputeUsedBytesAsync and WriteUsageAsync take no
    /// lock and rely on their callers holding it.
    /// </summary>
    private readonly SemaphoreSlim _usageLock = new(1, 1);
    public const string MetaFolderName = ".gcmeta";
    private const string UsageFileName = "usage.total";

    public string BucketsRoot { get; }

    public S3Service(IConfiguration config, ILogger<S3Service> logger)
    {
        _logger = logger;
        // With no configured root, BucketsRoot becomes "/opt/GameCore/S3" and bucket "demo" maps
        // to "/opt/GameCore/S3/demo".
        var rootDir = config["Node:RootDirectory"] ?? "/opt/GameCore";
        BucketsRoot = Path.Combine(rootDir, "S3");
    }

    private string BucketPath(string slug) => Path.Combine(BucketsRoot, slug);
    private string MetaDir(string slug) => Path.Combine(BucketPath(slug), MetaFolderName);

    /// <summary>
    /// Rejects any key that contains ".gcmeta" anywhere, even inside a longer name such as
    /// "x.gcmetab", so no object can land in or read from the sidecar tree. The slug is never
    /// checked here.
    /// </summary>
    private static bool IsSafeKey(string key) =>
        !string.IsNullOrEmpty(key)
        && PathNormalizer.IsSafePath(key)
        && !key.Contains(MetaFolderName);

    private string ObjectPath(string slug, string key) =>
        Path.Combine(BucketPath(slug), PathNormalizer.ToNativePath(key));

    /// <summary>
    /// Key "a/b.txt" gets its sidecar at ".gcmeta/a/b.txt.json" inside the bucket directory.
    /// </summary>
    private string ObjectMetaPath(string slug, string key) =>
        Path.Combine(MetaDir(slug), PathNormalizer.ToNativePath(key) + ".json");

    private string UsageFilePath(string slug) =>
        Path.Combine(MetaDir(slug), UsageFileName);

    public async Task<long> GetUsedBytesAsync(string bucket)
    {
        // If the cache file is missing or does not parse as a long, the total is rebuilt from disk
        // and written back while the lock is still held.
        var usagePath = UsageFilePath(bucket);
        // Read under the usage lock, so a read never meets the file half-written by an adjustment.
        await _usageLock.WaitAsync();
        try
        {
            if (File.Exists(usagePath))
            {
                var text = await File.ReadAllTextAsync(usagePath);
                if (long.TryParse(text, out var cached))
                    return cached;
            }
            return await RecomputeUsedBytesAsync(bucket);
        }
        finally
        {
            _usageLock.Release();
        }
    }

    /// <summary>
    /// Sums the lengths of every file outside the .gcmeta folder. A bucket with no directory
    /// returns 0 and writes no cache file.
    /// </summary>
    private async Task<long> RecomputeUsedBytesAsync(string bucket)
    {
        var bucketPath = BucketPath(bucket);
        if (!Directory.Exists(bucketPath)) return 0;
        var total = Directory.EnumerateFiles(bucketPath, "*", SearchOption.AllDirectories)
            .Where(f => !f.Contains(Path.DirectorySeparatorChar + MetaFolderName + Path.DirectorySeparatorChar))
            .Sum(f => new FileInfo(f).Length);
        await WriteUsageAsync(bucket, total);
        return total;
    }

    private async Task WriteUsageAsync(string bucket, long total)
    {
        var usagePath = UsageFilePath(bucket);
        var usageDir = Path.GetDirectoryName(usagePath);
        if (usageDir is not null) Directory.CreateDirectory(usageDir);
        await File.WriteAllTextAsync(usagePath, total.ToString());
    }

    /// <summary>
    /// The result is clamped at zero. For example, a cached 1000 with a delta of -1500 stores 0
    /// rather than -500.
    /// </summary>
    private async Task<long> AdjustUsageAsync(string bucket, long baseline, long delta)
    {
        // Serialises adjustments of the usage file; the cached total is re-read under the lock so
        // concurrent adjustments all apply, and the baseline read before the write stands in only
        // when no cache is readable.
        await _usageLock.WaitAsync();
        try
        {
            var usagePath = UsageFilePath(bucket);
            var current = File.Exists(usagePath) && long.TryParse(await File.ReadAllTextAsync(usagePath), out var cached) ? cached : baseline;
            var updated = Math.Max(0, current + delta);
            await WriteUsageAsync(bucket, updated);
            return updated;
        }
        finally
        {
            _usageLock.Release();
        }
    }

    /// <summary>
    /// Directory.CreateDirectory does nothing for a directory that already exists, so creating an
    /// existing bucket also returns true. Any exception is logged and turned into false.
    /// </summary>
    public Task<bool> CreateBucketAsync(string slug)
    {
        try
        {
            Directory.CreateDirectory(BucketPath(slug));
            Directory.CreateDirectory(MetaDir(slug));
            _logger.LogInformation("Created bucket {Slug}", slug);
            return Task.FromResult(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create bucket {Slug}", slug);
            return Task.FromResult(false);
        }
    }

    public Task<bool> BucketExistsAsync(string slug) =>
        Task.FromResult(Directory.Exists(BucketPath(slug)));

    /// <summary>
    /// A bucket that is already missing counts as deleted and returns true. Without force, a bucket
    /// that holds only .gcmeta content is still deleted.
    /// </summary>
    public Task<bool> DeleteBucketAsync(string slug, bool force)
    {
        var bucketPath = BucketPath(slug);
        if (!Directory.Exists(bucketPath)) return Task.FromResult(true);
        try
        {
            if (!force)
            {
                var hasObjects = Directory.EnumerateFiles(bucketPath, "*", SearchOption.AllDirectories)
                    .Any(f => !f.Contains(Path.DirectorySeparatorChar + MetaFolderName + Path.DirectorySeparatorChar));
                if (hasObjects) return Task.FromResult(false);
            }
            Directory.Delete(bucketPath, recursive: true);
            _logger.LogInformation("Deleted bucket {Slug}", slug);
            return Task.FromResult(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete bucket {Slug}", slug);
            return Task.FromResult(false);
        }
    }

    public async Task<(string ETag, long BucketUsedBytes)?> PutObjectAsync(
        string bucket, string key, Stream body, string? contentType,
        Dictionary<string, string>? userMetadata)
    {
        // A null result means the key was rejected. Other failures are not caught here and
        // propagate to the caller.
        if (!IsSafeKey(key)) return null;

        var objectPath = ObjectPath(bucket, key);
        var objectDir = Path.GetDirectoryName(objectPath);
        if (objectDir is not null) Directory.CreateDirectory(objectDir);

        // The old size must be read before File.Create truncates the file, otherwise the usage
        // delta would count the whole new body.
        var previousSize = File.Exists(objectPath) ? new FileInfo(objectPath).Length : 0L;
        // If no cache exists yet, this recompute runs before the overwrite and so includes the old
        // object's size. The newSize - previousSize delta then corrects it. Example: a total of
        // 500, an old object of 200 and a new body of 300 give 600.
        var baselineUsage = await GetUsedBytesAsync(bucket);

        string etag;
        using (var md5 = MD5.Create())
        {
            await using var fileStream = File.Create(objectPath);
            var buffer = new byte[81920];
            int read;
            while ((read = await body.ReadAsync(buffer)) > 0)
            {
                await fileStream.WriteAsync(buffer.AsMemory(0, read));
                // The ETag is the lowercase hex MD5 of exactly the bytes written, hashed chunk by
                // chunk as they stream through.
                md5.TransformBlock(buffer, 0, read, null, 0);
            }
            // Finishing with an empty block completes the hash so that md5.Hash can be read.
            md5.TransformFinalBlock([], 0, 0);
            etag = Convert.ToHexString(md5.Hash!).ToLowerInvariant();
        }

        // The file stream was disposed when the block above ended, so this length reflects the
        // flushed file.
        var newSize = new FileInfo(objectPath).Length;
        var meta = new ObjectMetadata(
            ContentType: contentType ?? "application/octet-stream",
            UserMetadata: userMetadata!,
            ETag: etag,
            Size: newSize,
            LastModified: DateTime.UtcNow);

        await WriteMetaAsync(bucket, key, meta);
        // The sidecar is written before the usage total changes. A failure in between leaves a
        // stored object whose size is not yet counted.
        var updatedUsage = await AdjustUsageAsync(bucket, baselineUsage, newSize - previousSize);
        return (etag, updatedUsage);
    }

    public async Task<(Stream Body, ObjectMetadata Metadata)?> GetObjectAsync(string bucket, string key)
    {
        if (!IsSafeKey(key)) return null;
        var objectPath = ObjectPath(bucket, key);
        if (!File.Exists(objectPath)) return null;
        var meta = await ReadMetaAsync(bucket, key, objectPath);
        // The caller owns the returned open stream and must dispose it.
        var stream = File.OpenRead(objectPath);
        return (stream, meta);
    }

    public async Task<ObjectMetadata?> HeadObjectAsync(string bucket, string key)
    {
        if (!IsSafeKey(key)) return null;
        var objectPath = ObjectPath(bucket, key);
        if (!File.Exists(objectPath)) return null;
        return await ReadMetaAsync(bucket, key, objectPath);
    }

    public async Task<long?> DeleteObjectAsync(string bucket, string key)
    {
        if (!IsSafeKey(key)) return null;
        try
        {
            var objectPath = ObjectPath(bucket, key);
            // An existing size of zero, including a key with no file, skips the adjustment and
            // returns the baseline unchanged. A null result can mean either a rejected key or a
            // logged failure.
            var existingSize = File.Exists(objectPath) ? new FileInfo(objectPath).Length : 0L;
            var baselineUsage = await GetUsedBytesAsync(bucket);

            if (File.Exists(objectPath)) File.Delete(objectPath);
            var metaPath = ObjectMetaPath(bucket, key);
            if (File.Exists(metaPath)) File.Delete(metaPath);

            return existingSize > 0 ? await AdjustUsageAsync(bucket, baselineUsage, -existingSize) : baselineUsage;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete object {Bucket}/{Key}", bucket, key);
            return null;
        }
    }

    public async Task<ListObjectsResult> ListObjectsV2Async(
        string bucket, string? prefix, string? delimiter,
        string? continuationToken, int maxKeys)
    {
        var result = new ListObjectsResult();
        var bucketPath = BucketPath(bucket);
        if (!Directory.Exists(bucketPath)) return result;

        prefix ??= "";
        // Keys are relative paths with forward slashes, filtered by an ordinal prefix match and
        // sorted ordinally, so paging order matches the token comparison below.
        var allKeys = Directory.EnumerateFiles(bucketPath, "*", SearchOption.AllDirectories)
            .Where(f => !f.Contains(Path.DirectorySeparatorChar + MetaFolderName + Path.DirectorySeparatorChar))
            .Select(f => PathNormalizer.ToForwardSlashes(Path.GetRelativePath(bucketPath, f)))
            .Where(k => k.StartsWith(prefix, StringComparison.Ordinal))
            .OrderBy(k => k, StringComparer.Ordinal)
            .ToList();

        int startIndex = 0;
        if (!string.IsNullOrEmpty(continuationToken))
        {
            // Paging resumes at the first key strictly greater than the token. With keys [a, b, c]
            // and token "b", it starts at index 2. A token at or past the last key gives an empty
            // page.
            startIndex = allKeys.FindIndex(k => string.CompareOrdinal(k, continuationToken) > 0);
            if (startIndex < 0) startIndex = allKeys.Count;
        }

        var commonPrefixes = new SortedSet<string>(StringComparer.Ordinal);
        int taken = 0;

        // The loop stops once at least maxKeys keys are taken (a common prefix takes every key it
        // absorbs); a maxKeys of zero or less takes nothing.
        for (int i = startIndex; i < allKeys.Count && taken < maxKeys; i++)
        {
            var key = allKeys[i];

            if (!string.IsNullOrEmpty(delimiter))
            {
                // Every key here starts with the prefix, so slicing off its length is safe.
                var remainder = key[prefix.Length..];
                var delimIndex = remainder.IndexOf(delimiter, StringComparison.Ordinal);
                if (delimIndex >= 0)
                {
                    // With prefix "photos/" and delimiter "/", key "photos/2020/a.jpg" yields the
                    // common prefix "photos/2020/".
                    var cp = prefix + remainder[..(delimIndex + delimiter.Length)];
                    commonPrefixes.Add(cp);
                    taken++;
                    // The prefix absorbs every following key under it, so no later page repeats it.
                    for (; i + 1 < allKeys.Count && allKeys[i + 1].StartsWith(cp, StringComparison.Ordinal); i++) taken++;
                    continue;
                }
            }

            var filePath = Path.Combine(bucketPath, PathNormalizer.ToNativePath(key));
            var info = new FileInfo(filePath);
            // Size comes from the file itself, while LastModified and ETag come from the sidecar
            // or its fallback.
            var meta = await ReadMetaAsync(bucket, key, filePath);
            result.Contents.Add(new S3ObjectEntry(key, info.Length, meta.LastModified, meta.ETag));
            taken++;
        }

        result.CommonPrefixes = commonPrefixes.ToList();

        // Each consumed index adds one to taken, so this is the last index read. With 5 keys,
        // start 0 and maxKeys 2, it is 1, the page is truncated, and the token is allKeys[1]. A
        // prefix that absorbs keys makes the token its last absorbed key.
        var lastTakenIndex = startIndex + taken - 1;
        result.IsTruncated = lastTakenIndex >= 0 && lastTakenIndex < allKeys.Count - 1;
        result.NextContinuationToken = result.IsTruncated ? allKeys[lastTakenIndex] : null;

        return result;
    }

    /// <summary>
    /// Creates the mirrored sidecar directories before writing, because nested keys need them.
    /// </summary>
    private async Task WriteMetaAsync(string bucket, string key, ObjectMetadata meta)
    {
        var metaPath = ObjectMetaPath(bucket, key);
        var metaDir = Path.GetDirectoryName(metaPath);
        if (metaDir is not null) Directory.CreateDirectory(metaDir);
        await File.WriteAllTextAsync(metaPath, JsonSerializer.Serialize(meta));
    }

    /// <summary>
    /// A missing, unreadable or null sidecar falls back to values built from the file: octet-stream
    /// content type, empty user metadata, an empty ETag, and the file's length and last write time.
    /// </summary>
    private async Task<ObjectMetadata> ReadMetaAsync(string bucket, string key, string objectFilePath)
    {
        var metaPath = ObjectMetaPath(bucket, key);
        if (File.Exists(metaPath))
        {
            try
            {
                var json = await File.ReadAllTextAsync(metaPath);
                var meta = JsonSerializer.Deserialize<ObjectMetadata>(json);
                if (meta is not null) return meta;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to read object metadata sidecar for {Bucket}/{Key}; using file stat fallback", bucket, key);
            }
        }

        var info = new FileInfo(objectFilePath);
        return new ObjectMetadata("application/octet-stream", new Dictionary<string, string>(), "", info.Length, info.LastWriteTimeUtc);
    }
}
