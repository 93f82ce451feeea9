/*
 * Proxies listing, download, upload and deletion of objects in one bucket to the node hosting it,
 * acting as the calling user. Each public method first calls BeginAsync, which loads the bucket
 * and its node, checks the user's assignment and decrypts the user's active access key. A null
 * context ends the call with a failure result. SendSignedAsync then builds the node URL, signs the
 * request with AWS Signature Version 4 and returns the response, or null on any exception. The
 * public methods turn that response into entries, a stream or a success flag.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using GameCore.Master.Data;
using GameCore.Master.Models;

namespace GameCore.Master.Services;

/// <summary>
/// Lists, downloads, uploads and deletes objects in a user's own bucket by proxying a
/// SigV4-signed request to the hosting node, signed with the user's access key.
/// </summary>
public class BucketBrowseService
{
    /// <summary>
    /// Both values go into the credential scope and the signing-key chain, so the node must verify
    /// with the same region and service or every signature mismatches.
    /// </summary>
    private const string Region = "us-east-1";
    private const string Service = "s3";

    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly IDataProtector _protector;
    private readonly ILogger<BucketBrowseService> _logger;

    public BucketBrowseService(
        IDbContextFactory<AppDbContext> dbFactory,
        IDataProtectionProvider dataProtectionProvider,
        ILogger<BucketBrowseService> logger)
    {
        _dbFactory = dbFactory;
        // The purpose string must match the one used when the secrets were protected, or Unprotect
        // cannot decrypt them.
        _protector = dataProtectionProvider.CreateProtector("GameCore.Master.BucketSecrets");
        _logger = logger;
    }

    /// <summary>
    /// Returns null when access is missing, the node is unreachable or it answers non-success;
    /// otherwise returns one page, whether more remain, and the token to pass back as
    /// continuationToken.
    /// </summary>
    public async Task<(List<BucketObjectEntry> Objects, bool IsTruncated, string NextToken)?>
        ListObjectsAsync(Guid bucketId, Guid userId, string prefix, string continuationToken = null)
    {
        var ctx = await BeginAsync(bucketId, userId);
        if (ctx is null) return null;

        // list-type=2 selects ListObjectsV2, which pages with continuation tokens; SendSignedAsync
        // sorts and encodes these pairs into the canonical query.
        var query = new Dictionary<string, string> { ["list-type"] = "2" };
        if (!string.IsNullOrEmpty(prefix)) query["prefix"] = prefix;
        if (!string.IsNullOrEmpty(continuationToken)) query["continuation-token"] = continuationToken;

        // An empty key leaves the path as "/{slug}", addressing the bucket itself.
        using var response = await SendSignedAsync(ctx, HttpMethod.Get, key: "", query: query);
        if (response is null || !response.IsSuccessStatusCode) return null;

        var xml = await response.Content.ReadAsStringAsync();
        XNamespace ns = "http://s3.amazonaws.com/doc/2006-03-01/";
        var doc = XDocument.Parse(xml);
        // Missing or unparsable fields fall back to "", 0 and DateTime.MinValue, so one odd entry
        // does not drop the listing.
        var objects = doc.Descendants(ns + "Contents").Select(c => new BucketObjectEntry(
            Key: c.Element(ns + "Key")?.Value ?? "",
            Size: long.TryParse(c.Element(ns + "Size")?.Value, out var size) ? size : 0,
            LastModified: DateTime.TryParse(c.Element(ns + "LastModified")?.Value, out var lm) ? lm : DateTime.MinValue)).ToList();

        // An absent or unparsable IsTruncated counts as false, and nextToken stays null when the
        // element is absent.
        var truncated = bool.TryParse(doc.Root?.Element(ns + "IsTruncated")?.Value, out var t) && t;
        var nextToken = doc.Root?.Element(ns + "NextContinuationToken")?.Value;

        return (objects, truncated, nextToken);
    }

    public async Task<(Stream Stream, string ContentType)?> DownloadObjectAsync(Guid bucketId, string key, Guid userId)
    {
        var ctx = await BeginAsync(bucketId, userId);
        if (ctx is null) return null;

        // The response is not disposed because the returned stream reads from its content, which
        // is still arriving from the node under ResponseHeadersRead.
        var response = await SendSignedAsync(ctx, HttpMethod.Get, key, null);
        if (response is null || !response.IsSuccessStatusCode) return null;

        var contentType = response.Content.Headers.ContentType?.ToString() ?? "application/octet-stream";
        var stream = await response.Content.ReadAsStreamAsync();
        return (stream, contentType);
    }

    public async Task<bool> DeleteObjectAsync(Guid bucketId, string key, Guid userId)
    {
        var ctx = await BeginAsync(bucketId, userId);
        if (ctx is null) return false;

        using var response = await SendSignedAsync(ctx, HttpMethod.Delete, key, null);
        return response is not null && response.IsSuccessStatusCode;
    }

    /// <summary>
    /// Uploads an object via the hosting node's S3 gateway. The payload is
    /// declared UNSIGNED-PAYLOAD with an exact Content-Length.
    /// </summary>
    public async Task<(bool Ok, string Error)> UploadObjectAsync(
        Guid bucketId, string key, Stream body, string contentType, long? contentLength, Guid userId)
    {
        var ctx = await BeginAsync(bucketId, userId);
        if (ctx is null) return (false, "No bucket access");

        using var response = await SendSignedAsync(ctx, HttpMethod.Put, key, null, body, contentType, contentLength);
        if (response is null) return (false, "Failed to reach hosting node");
        if (response.IsSuccessStatusCode) return (true, null);

        // The error body is read as S3 error XML. For example, Code "NoSuchKey" with a Message
        // gives "NoSuchKey: message". A non-XML body gives the status name, such as "Forbidden",
        // plus the raw body. An empty body gives just the code.
        var xml = await response.Content.ReadAsStringAsync();
        var code = ExtractXmlValue(xml, "Code") ?? response.StatusCode.ToString();
        var message = ExtractXmlValue(xml, "Message") ?? xml;
        return (false, string.IsNullOrEmpty(message) ? code : $"{code}: {message}");
    }

    private static string ExtractXmlValue(string xml, string element)
    {
        // Descendants matches unqualified names, so Code and Message are found in error XML
        // without a namespace; any parse failure returns null so the caller falls back.
        try { return XDocument.Parse(xml).Descendants(element).FirstOrDefault()?.Value; }
        catch { return null; }
    }

    /// <summary>
    /// Holds the bucket with its Node and the decrypted secret for the span of a single call.
    /// </summary>
    private record BrowseContext(Bucket Bucket, string AccessKeyId, string SecretAccessKey);

    private async Task<BrowseContext> BeginAsync(Guid bucketId, Guid userId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var bucket = await db.Buckets.Include(b => b.Node).FirstOrDefaultAsync(b => b.Id == bucketId);
        // SendSignedAsync dereferences Node and ApiUrl without checks, so both must be present
        // here.
        if (bucket?.Node?.ApiUrl is null) return null;

        var hasAccess = await db.BucketAssignments.AnyAsync(a => a.BucketId == bucketId && a.UserId == userId);
        if (!hasAccess) return null;

        // The first active key found for the user is used; it is not matched to this bucket.
        var key = await db.BucketAccessKeys.FirstOrDefaultAsync(k => k.UserId == userId && k.IsActive);
        if (key is null)
        {
            _logger.LogWarning("User {UserId} has bucket access but no active access key to browse with", userId);
            return null;
        }

        // This runs outside any try, so a stored secret that cannot be decrypted throws to the
        // caller instead of returning null.
        return new BrowseContext(bucket, key.AccessKeyId, _protector.Unprotect(key.SecretAccessKeyProtected));
    }

    private Task<HttpResponseMessage> SendSignedAsync(BrowseContext ctx, HttpMethod method, string key, Dictionary<string, string> query)
        => SendSignedAsync(ctx, method, key, query, null, null, null);

    private async Task<HttpResponseMessage> SendSignedAsync(
        BrowseContext ctx, HttpMethod method, string key, Dictionary<string, string> query,
        Stream body, string contentType, long? contentLength)
    {
        try
        {
            var baseUrl = ctx.Bucket.Node!.ApiUrl!.TrimEnd('/');
            // EscapeDataString escapes "/", and undoing %2F keeps nested keys as path segments.
            // For example, "maps/a b.dat" becomes "/slug/maps/a%20b.dat".
            var path = "/" + ctx.Bucket.Slug + (string.IsNullOrEmpty(key) ? "" : "/" + Uri.EscapeDataString(key).Replace("%2F", "/"));
            // Pairs are sorted ordinally and encoded with slashes escaped, as the canonical query
            // requires. For example, prefix "a/b" gives "?list-type=2&prefix=a%2Fb".
            var queryString = query is null || query.Count == 0
                ? ""
                : "?" + string.Join('&', query.OrderBy(kv => kv.Key, StringComparer.Ordinal)
                    .Select(kv => UriEncode(kv.Key, encodeSlash: true) + "=" + UriEncode(kv.Value, encodeSlash: true)));
            var fullUri = new Uri(baseUrl + path + queryString);
            // Uri folds "." and ".." segments of the key, so a key that would climb out of the
            // bucket's path is refused.
            if (!string.IsNullOrEmpty(key) && !fullUri.AbsolutePath.StartsWith(new Uri(baseUrl + "/" + ctx.Bucket.Slug + "/").AbsolutePath, StringComparison.Ordinal))
                return null;

            using var request = new HttpRequestMessage(method, fullUri);
            var hasBody = body is not null;

            var now = DateTime.UtcNow;
            var amzDate = now.ToString("yyyyMMddTHHmmssZ");
            var dateStamp = now.ToString("yyyyMMdd");

            // A body is declared UNSIGNED-PAYLOAD so the stream is read only once while sending.
            // Without a body, the hash of zero bytes is sent.
            var payloadHash = hasBody
                ? "UNSIGNED-PAYLOAD"
                : Hex(SHA256.HashData(Array.Empty<byte>()));

            // The port is kept when it is non-default, because the signed host line must equal the
            // Host the node receives.
            request.Headers.Host = fullUri.Host + (fullUri.IsDefaultPort ? "" : $":{fullUri.Port}");
            request.Headers.Add("x-amz-date", amzDate);
            request.Headers.Add("x-amz-content-sha256", payloadHash);

            if (hasBody)
            {
                var content = new StreamContent(body);
                if (!string.IsNullOrEmpty(contentType)) content.Headers.TryAddWithoutValidation("Content-Type", contentType);
                if (contentLength.HasValue) content.Headers.ContentLength = contentLength.Value;
                request.Content = content;
            }

            // Only these three headers are signed; Content-Type and Content-Length travel
            // unsigned.
            var signedHeaders = "host;x-amz-content-sha256;x-amz-date";
            var canonicalHeaders =
                $"host:{request.Headers.Host}\n" +
                $"x-amz-content-sha256:{payloadHash}\n" +
                $"x-amz-date:{amzDate}\n";
            // The path is decoded and then re-encoded per segment with UriEncode, so the signature
            // uses only the unreserved set whatever escaping Uri kept.
            var canonicalPath = UriEncodePath(Uri.UnescapeDataString(fullUri.AbsolutePath));
            // The query built above is already sorted and encoded, so it is reused unchanged as
            // the canonical query.
            var canonicalQuery = fullUri.Query.TrimStart('?');

            var canonicalRequest = $"{method.Method}\n{canonicalPath}\n{canonicalQuery}\n{canonicalHeaders}\n{signedHeaders}\n{payloadHash}";
            var credentialScope = $"{dateStamp}/{Region}/{Service}/aws4_request";
            var stringToSign = $"AWS4-HMAC-SHA256\n{amzDate}\n{credentialScope}\n{Hex(SHA256.HashData(Encoding.UTF8.GetBytes(canonicalRequest)))}";

            // The signing key is a chain of HMACs over the date, region, service and
            // "aws4_request", each output keying the next. The date must equal the dateStamp in
            // credentialScope.
            var dateKey = HMACSHA256.HashData(Encoding.UTF8.GetBytes("AWS4" + ctx.SecretAccessKey), Encoding.UTF8.GetBytes(dateStamp));
            var regionKey = HMACSHA256.HashData(dateKey, Encoding.UTF8.GetBytes(Region));
            var serviceKey = HMACSHA256.HashData(regionKey, Encoding.UTF8.GetBytes(Service));
            var signingKey = HMACSHA256.HashData(serviceKey, Encoding.UTF8.GetBytes("aws4_request"));
            var signature = Hex(HMACSHA256.HashData(signingKey, Encoding.UTF8.GetBytes(stringToSign)));

            request.Headers.TryAddWithoutValidation("Authorization",
                $"AWS4-HMAC-SHA256 Credential={ctx.AccessKeyId}/{credentialScope}, SignedHeaders={signedHeaders}, Signature={signature}");

            // Uploads get 30 minutes and other calls 1 minute. ResponseHeadersRead returns once
            // headers arrive, so download bodies stream instead of being buffered.
            using var client = new HttpClient { Timeout = TimeSpan.FromMinutes(hasBody ? 30 : 1) };
            return await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to proxy signed S3 request to node");
            return null;
        }
    }

    /// <summary>URL-encodes a path segment-by-segment (preserving '/').</summary>
    private static string UriEncodePath(string path) =>
        string.Join('/', path.Split('/').Select(s => UriEncode(s, encodeSlash: false)));

    /// <summary>
    /// Everything except ASCII letters, digits and -._~ becomes UTF-8 percent bytes in uppercase
    /// hex; for example, space gives "%20" and "é" gives "%C3%A9". A slash is escaped only when
    /// encodeSlash is set.
    /// </summary>
    private static string UriEncode(string value, bool encodeSlash)
    {
        var sb = new StringBuilder();
        foreach (var c in value)
        {
            if (char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_' or '~') sb.Append(c);
            else if (c == '/') sb.Append(encodeSlash ? "%2F" : "/");
            else foreach (var b in Encoding.UTF8.GetBytes(c.ToString())) sb.Append('%').Append(b.ToString("X2"));
        }
        return sb.ToString();
    }

    /// <summary>
    /// SigV4 hashes and signatures are compared as lowercase hex.
    /// </summary>
    private static string Hex(byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();
}
