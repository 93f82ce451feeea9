/*
 * Serves an S3-compatible HTTP API over a local bucket store. Each handler authenticates the
 * request, checks the caller's access level for that bucket, sometimes confirms the bucket exists,
 * then calls S3Service and answers with a status code, headers or an S3-style XML body. The read
 * handlers use AuthenticateForReadAsync, which admits unsigned requests to buckets whose cached
 * metadata marks them public; the other handlers require a verified signature. Object writes and
 * deletes report the bucket's new byte usage to the hub when cached metadata exists. Each guard
 * helper writes its own error response before returning null or false, so callers only need to
 * return.
 */
using System.Xml.Linq;
using GameCore.Node.Services;
using GameCore.Shared.Enums;

namespace GameCore.Node.Endpoints;

public static class S3Endpoints
{
    // ── Bucket operations ─────────────────────────────────────────────────────

    public static async Task ListBuckets(HttpContext ctx, S3Service s3, AwsSigV4Verifier verifier)
    {
        var auth = await AuthenticateAsync(ctx, verifier);
        if (auth is null) return;

        // Only buckets the caller holds a grant for are listed, and grants whose bucket does not
        // exist are skipped. The creation time is read from the bucket's directory under
        // BucketsRoot.
        var buckets = new List<(string Slug, DateTime Created)>();
        foreach (var grant in auth.Permissions)
        {
            var exists = await s3.BucketExistsAsync(grant.BucketSlug);
            if (!exists) continue;
            var created = Directory.GetCreationTimeUtc(Path.Combine(s3.BucketsRoot, grant.BucketSlug));
            buckets.Add((grant.BucketSlug, created));
        }

        var ns = XNamespace.Get("http://s3.amazonaws.com/doc/2006-03-01/");
        var doc = new XElement(ns + "ListAllMyBucketsResult",
            new XElement(ns + "Owner",
                new XElement(ns + "ID", auth.UserId?.ToString() ?? ""),
                new XElement(ns + "DisplayName", auth.Username ?? "")),
            new XElement(ns + "Buckets",
                buckets.Select(b => new XElement(ns + "Bucket",
                    new XElement(ns + "Name", b.Slug),
                    new XElement(ns + "CreationDate", b.Created.ToString("o"))))));

        await WriteXmlAsync(ctx, 200, doc);
    }

    public static async Task CreateBucket(HttpContext ctx, string bucket,
        S3Service s3, AwsSigV4Verifier verifier)
    {
        var auth = await AuthenticateAsync(ctx, verifier);
        if (auth is null) return;
        // Creation requires Admin on the named bucket, so the caller's grants must already name a
        // bucket that does not exist yet.
        if (!await RequirePermissionAsync(ctx, auth, bucket, AccessLevel.Admin)) return;

        var created = await s3.CreateBucketAsync(bucket);
        // Any false from CreateBucketAsync answers 500 InternalError. On success the response has
        // status 200 and no body.
        if (!created) { await WriteErrorAsync(ctx, 500, "InternalError", "Failed to create bucket", ctx.Request.Path); return; }
        ctx.Response.StatusCode = 200;
    }

    public static async Task DeleteBucket(HttpContext ctx, string bucket,
        S3Service s3, AwsSigV4Verifier verifier)
    {
        var auth = await AuthenticateAsync(ctx, verifier);
        if (auth is null) return;
        if (!await RequirePermissionAsync(ctx, auth, bucket, AccessLevel.Admin)) return;

        var deleted = await s3.DeleteBucketAsync(bucket, false);
        // Any false from DeleteBucketAsync is reported as 409 BucketNotEmpty, with the resource
        // given as "/" plus the bucket name.
        if (!deleted) { await WriteErrorAsync(ctx, 409, "BucketNotEmpty", "The bucket you tried to delete is not empty", "/" + bucket); return; }
        ctx.Response.StatusCode = 204;
    }

    public static async Task HeadBucket(HttpContext ctx, string bucket, S3Service s3,
        AwsSigV4Verifier verifier, BucketAccessCacheService cache)
    {
        var auth = await AuthenticateForReadAsync(ctx, bucket, cache, verifier);
        if (auth is null) return;
        // Permission is checked before existence, so a caller without a grant gets 403 even when
        // the bucket is missing. The 404 case sends no body.
        if (!await RequirePermissionAsync(ctx, auth, bucket, AccessLevel.ReadOnly)) return;

        ctx.Response.StatusCode = (await s3.BucketExistsAsync(bucket)) ? 200 : 404;
    }

    // ── Object operations ─────────────────────────────────────────────────────

    public static async Task ListObjectsV2(HttpContext ctx, string bucket, S3Service s3,
        AwsSigV4Verifier verifier, BucketAccessCacheService cache)
    {
        var auth = await AuthenticateForReadAsync(ctx, bucket, cache, verifier);
        if (auth is null) return;
        if (!await RequirePermissionAsync(ctx, auth, bucket, AccessLevel.ReadOnly)) return;
        if (!await RequireBucketExistsAsync(ctx, s3, bucket)) return;

        // A missing prefix becomes an empty string. max-keys falls back to 1000 when it is absent
        // or not an integer, e.g. "abc" gives 1000. Values such as 0 or negative numbers pass to
        // the store unchanged.
        var prefix = ctx.Request.Query["prefix"].FirstOrDefault() ?? "";
        var delimiter = ctx.Request.Query["delimiter"].FirstOrDefault();
        var continuation = ctx.Request.Query["continuation-token"].FirstOrDefault();
        var maxKeys = int.TryParse(ctx.Request.Query["max-keys"].FirstOrDefault(), out var mk) ? mk : 1000;

        var result = await s3.ListObjectsV2Async(bucket, prefix, delimiter, continuation, maxKeys);

        var ns = XNamespace.Get("http://s3.amazonaws.com/doc/2006-03-01/");
        // When there is no continuation token the content is null, and XElement skips null
        // content, so no NextContinuationToken element is written. ETags are wrapped in double
        // quotes as S3 clients expect.
        var doc = new XElement(ns + "ListBucketResult",
            new XElement(ns + "Name", bucket),
            new XElement(ns + "Prefix", prefix),
            new XElement(ns + "KeyCount", result.Contents.Count),
            new XElement(ns + "MaxKeys", maxKeys),
            new XElement(ns + "IsTruncated", result.IsTruncated),
            result.NextContinuationToken is not null ? new XElement(ns + "NextContinuationToken", result.NextContinuationToken) : null!,
            result.Contents.Select(o => new XElement(ns + "Contents",
                new XElement(ns + "Key", o.Key),
                new XElement(ns + "LastModified", o.LastModified.ToString("o")),
                new XElement(ns + "ETag", $"\"{o.ETag}\""),
                new XElement(ns + "Size", o.Size))),
            result.CommonPrefixes.Select(p => new XElement(ns + "CommonPrefixes",
                new XElement(ns + "Prefix", p))));

        await WriteXmlAsync(ctx, 200, doc);
    }

    public static async Task PutObject(HttpContext ctx, string bucket, string key,
        S3Service s3, AwsSigV4Verifier verifier, BucketAccessCacheService cache,
        HubConnectionService hub)
    {
        var auth = await AuthenticateAsync(ctx, verifier);
        if (auth is null) return;
        if (!await RequirePermissionAsync(ctx, auth, bucket, AccessLevel.ReadWrite)) return;
        if (!await RequireBucketExistsAsync(ctx, s3, bucket)) return;

        // Quota pre-check via cached bucket metadata
        cache.TryGetBucketMeta(bucket, out var meta);
        var quota = meta?.QuotaBytes;

        // The pre-check runs only when cached metadata carries a quota and the client sent
        // Content-Length. Example: used 900, declared 200, quota 1000 gives 1100 > 1000, so the
        // request is rejected before the body is read. Uploads without a length rely only on the
        // post-write check.
        if (quota.HasValue && ctx.Request.ContentLength is { } declaredLength)
        {
            var used = await s3.GetUsedBytesAsync(bucket);
            if (used + declaredLength > quota.Value)
            {
                await WriteErrorAsync(ctx, 400, "QuotaExceeded", "This bucket has exceeded its storage quota", "/" + bucket + "/" + key);
                return;
            }
        }

        // Capture x-amz-meta-* headers
        var userMeta = ctx.Request.Headers
            .Where(h => h.Key.StartsWith("x-amz-meta-", StringComparison.OrdinalIgnoreCase))
            .ToDictionary(h => h.Key["x-amz-meta-".Length..], h => h.Value.ToString());

        // The x-amz-meta- prefix has been stripped from the user metadata names, e.g.
        // "x-amz-meta-color" is stored as "color". A null result from the store is answered as an
        // invalid key.
        var result = await s3.PutObjectAsync(bucket, key, ctx.Request.Body, ctx.Request.ContentType, userMeta);
        if (result is null)
        {
            await WriteErrorAsync(ctx, 400, "InvalidArgument", "Invalid object key", "/" + bucket + "/" + key);
            return;
        }

        var (etag, bucketUsedBytes) = result.Value;

        // Post-write usage check
        if (quota.HasValue && bucketUsedBytes > quota.Value)
        {
            await s3.DeleteObjectAsync(bucket, key);
            await WriteErrorAsync(ctx, 400, "QuotaExceeded", "This bucket has exceeded its storage quota", "/" + bucket + "/" + key);
            return;
        }

        // Report updated usage
        if (meta is not null)
            await hub.InvokeAsync("ReportBucketUsage", meta.BucketId, bucketUsedBytes);

        // The ETag is returned in quotes, matching the ETag format used in listings.
        ctx.Response.Headers.ETag = $"\"{etag}\"";
        ctx.Response.StatusCode = 200;
    }

    public static async Task GetObject(HttpContext ctx, string bucket, string key,
        S3Service s3, AwsSigV4Verifier verifier, BucketAccessCacheService cache)
    {
        var auth = await AuthenticateForReadAsync(ctx, bucket, cache, verifier);
        if (auth is null) return;
        if (!await RequirePermissionAsync(ctx, auth, bucket, AccessLevel.ReadOnly)) return;
        if (!await RequireBucketExistsAsync(ctx, s3, bucket)) return;

        var result = await s3.GetObjectAsync(bucket, key);
        if (result is null)
        {
            await WriteErrorAsync(ctx, 404, "NoSuchKey", "The specified key does not exist", "/" + bucket + "/" + key);
            return;
        }

        var (stream, metadata) = result.Value;
        // The stream is disposed when the method exits, which is after the copy to the response
        // body below.
        await using var _ = stream;

        // All headers are set before any body bytes are written, because writing the body sends
        // the headers. Last-Modified uses the RFC 1123 "R" format.
        ctx.Response.ContentType = metadata.ContentType;
        ctx.Response.ContentLength = metadata.Size;
        ctx.Response.Headers.ETag = $"\"{metadata.ETag}\"";
        ctx.Response.Headers.LastModified = metadata.LastModified.ToString("R");

        // User metadata gets its x-amz-meta- prefix back, the reverse of how PutObject stored it.
        foreach (var (k, v) in metadata.UserMetadata)
            ctx.Response.Headers[$"x-amz-meta-{k}"] = v;

        ctx.Response.StatusCode = 200;
        await stream.CopyToAsync(ctx.Response.Body);
    }

    public static async Task HeadObject(HttpContext ctx, string bucket, string key,
        S3Service s3, AwsSigV4Verifier verifier, BucketAccessCacheService cache)
    {
        var auth = await AuthenticateForReadAsync(ctx, bucket, cache, verifier);
        if (auth is null) return;
        if (!await RequirePermissionAsync(ctx, auth, bucket, AccessLevel.ReadOnly)) return;
        if (!await RequireBucketExistsAsync(ctx, s3, bucket)) return;

        var meta = await s3.HeadObjectAsync(bucket, key);
        // A HEAD miss returns a bare 404 without the XML error body used by GetObject.
        if (meta is null) { ctx.Response.StatusCode = 404; return; }

        ctx.Response.ContentType = meta.ContentType;
        ctx.Response.ContentLength = meta.Size;
        ctx.Response.Headers.ETag = $"\"{meta.ETag}\"";
        ctx.Response.Headers.LastModified = meta.LastModified.ToString("R");
        ctx.Response.StatusCode = 200;
    }

    public static async Task DeleteObject(HttpContext ctx, string bucket, string key,
        S3Service s3, AwsSigV4Verifier verifier, BucketAccessCacheService cache,
        HubConnectionService hub)
    {
        var auth = await AuthenticateAsync(ctx, verifier);
        if (auth is null) return;
        // Unlike PutObject, there is no bucket-existence check here before the store is called.
        if (!await RequirePermissionAsync(ctx, auth, bucket, AccessLevel.ReadWrite)) return;

        var bucketUsedBytes = await s3.DeleteObjectAsync(bucket, key);
        // Usage is reported whenever the store returns the bucket's usage (a safe key and no
        // failure) and the bucket's metadata is cached; a missing key still answers 204.
        if (bucketUsedBytes.HasValue && cache.TryGetBucketMeta(bucket, out var meta) && meta is not null)
            await hub.InvokeAsync("ReportBucketUsage", meta.BucketId, bucketUsedBytes.Value);

        ctx.Response.StatusCode = 204;
    }

    // ── Auth helpers ──────────────────────────────────────────────────────────

    private static async Task<SigV4Result?> AuthenticateAsync(HttpContext ctx, AwsSigV4Verifier verifier)
    {
        // The verifier's own error code and message are passed through when it supplies them;
        // otherwise the generic AccessDenied text is used.
        var result = await verifier.VerifyAsync(ctx.Request);
        if (!result.Success)
        {
            await WriteErrorAsync(ctx, 403,
                result.ErrorCode ?? "AccessDenied",
                result.ErrorMessage ?? "Access Denied",
                ctx.Request.Path);
            return null;
        }
        return result;
    }

    /// <summary>For read-only op: if no Authorization header and bucket is public, return synthetic anonymous result.</summary>
    private static async Task<SigV4Result?> AuthenticateForReadAsync(
        HttpContext ctx, string bucket, BucketAccessCacheService cache, AwsSigV4Verifier verifier)
    {
        // The anonymous path applies only when the Authorization header is absent or empty. A
        // request that sends one is always verified, even for a public bucket. The synthetic
        // result grants ReadOnly on this one bucket only, so the later permission check passes for
        // reads, and UserId stays unset.
        var hasAuthHeader = !string.IsNullOrEmpty(ctx.Request.Headers.Authorization.FirstOrDefault());
        if (!hasAuthHeader && cache.TryGetBucketMeta(bucket, out var meta) && meta?.IsPublic == true)
        {
            return new SigV4Result
            {
                Success = true,
                Username = "anonymous",
                Permissions = [new Shared.DTOs.BucketPermissionDto { BucketSlug = bucket, AccessLevel = AccessLevel.ReadOnly }]
            };
        }

        return await AuthenticateAsync(ctx, verifier);
    }

    private static async Task<bool> RequirePermissionAsync(HttpContext ctx, SigV4Result auth,
        string bucket, AccessLevel required)
    {
        // The first grant whose slug equals the bucket name exactly is used. The `<` test relies
        // on AccessLevel's underlying numeric order, so a higher level such as Admin satisfies a
        // ReadOnly requirement only if its value is larger.
        var perm = auth.Permissions.FirstOrDefault(p => p.BucketSlug == bucket);
        if (perm is null || perm.AccessLevel < required)
        {
            await WriteErrorAsync(ctx, 403, "AccessDenied", "Access Denied", "/" + bucket);
            return false;
        }
        return true;
    }

    private static async Task<bool> RequireBucketExistsAsync(HttpContext ctx, S3Service s3, string bucket)
    {
        // This check costs an extra store call per request, and it answers 404 NoSuchBucket before
        // any key lookup happens.
        if (!await s3.BucketExistsAsync(bucket))
        {
            await WriteErrorAsync(ctx, 404, "NoSuchBucket", "The specified bucket does not exist", "/" + bucket);
            return false;
        }
        return true;
    }

    // ── XML response helpers ──────────────────────────────────────────────────

    private static async Task WriteXmlAsync(HttpContext ctx, int statusCode, XElement doc)
    {
        ctx.Response.StatusCode = statusCode;
        ctx.Response.ContentType = "application/xml";
        // XDocument.ToString leaves out the declaration, so the declaration is written by hand,
        // followed by a newline and the root element.
        var xdoc = new XDocument(new XDeclaration("1.0", "UTF-8", null), doc);
        await ctx.Response.WriteAsync(xdoc.Declaration + "\n" + xdoc.Root?.ToString());
    }

    private static Task WriteErrorAsync(HttpContext ctx, int statusCode,
        string code, string message, string resource)
    {
        // Error elements carry no namespace, unlike the listing results. RequestId is the ASP.NET
        // Core trace identifier, which ties an error to server logs.
        var errorDoc = new XElement("Error",
            new XElement("Code", code),
            new XElement("Message", message),
            new XElement("Resource", resource),
            new XElement("RequestId", ctx.TraceIdentifier));
        return WriteXmlAsync(ctx, statusCode, errorDoc);
    }
}
