/*
 * Checks an S3-style request against its AWS Signature Version 4 Authorization header. It parses
 * the credential scope and looks up the access key in the cache the Master fills. It rebuilds the
 * canonical request from the method, raw path, sorted query, signed headers and declared payload
 * hash, then derives the signing key from the secret and the four scope parts. The expected
 * signature is compared in constant time. A match reports key use to the Master without waiting
 * and returns the key's user and bucket permissions; a failed check returns an S3 error code and
 * message in the result.
 */
using System.Security.Cryptography;
using System.Text;
using GameCore.Shared.DTOs;
using Microsoft.AspNetCore.Http.Features;

namespace GameCore.Node.Services;

/// <summary>
/// Outcome of one verification. On failure only ErrorCode and ErrorMessage are set and Permissions
/// stays empty; on success the user fields and permissions are copied from the cached key.
/// </summary>
public class SigV4Result
{
    public bool Success { get; set; }
    public string? ErrorCode { get; set; }
    public string? ErrorMessage { get; set; }
    public Guid? UserId { get; set; }
    public string? Username { get; set; }
    public List<BucketPermissionDto> Permissions { get; set; } = [];
}

/// <summary>
/// Verifies header-signed AWS Signature Version 4 requests against the access keys the Master
/// pushed into <see cref="BucketAccessCacheService"/>.
/// </summary>
public class AwsSigV4Verifier
{
    private const string Algorithm = "AWS4-HMAC-SHA256";
    private readonly BucketAccessCacheService _cache;
    private readonly HubConnectionService _hub;

    public AwsSigV4Verifier(BucketAccessCacheService cache, HubConnectionService hub)
    {
        _cache = cache;
        _hub = hub;
    }

    /// <summary>
    /// All work is synchronous; each result is wrapped in an already-completed task.
    /// </summary>
    public Task<SigV4Result> VerifyAsync(HttpRequest request)
    {
        var authorization = request.Headers.Authorization.FirstOrDefault();
        if (string.IsNullOrEmpty(authorization) || !authorization.StartsWith(Algorithm + " ", StringComparison.Ordinal))
            return Task.FromResult(Fail("AccessDenied", "Access Denied"));

        // "Credential=AKID/20240101/us-east-1/s3/aws4_request, SignedHeaders=host;x-amz-date, Signature=..."
        var parts = authorization[(Algorithm.Length + 1)..]
            .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Split('=', 2))
            .Where(p => p.Length == 2)
            .ToDictionary(p => p[0], p => p[1], StringComparer.Ordinal);
        // Part names are matched case-sensitively, and each part was split at its first '=' only,
        // so values may themselves contain '='.
        if (!parts.TryGetValue("Credential", out var credential) || !parts.TryGetValue("SignedHeaders", out var signedHeaders)
            || !parts.TryGetValue("Signature", out var signature))
            return Task.FromResult(Fail("AccessDenied", "Access Denied"));

        // The text before the first '/' is the access key id and the rest is the scope, which must
        // have exactly four parts (date, region, service, terminator).
        var credentialParts = credential.Split('/', 2);
        var scopeParts = credentialParts.Length == 2 ? credentialParts[1].Split('/') : [];
        if (scopeParts.Length != 4)
            return Task.FromResult(Fail("AccessDenied", "Access Denied"));

        // An unknown id is reported separately from a bad signature, as InvalidAccessKeyId.
        if (!_cache.TryGetAccessKey(credentialParts[0], out var key) || key is null)
            return Task.FromResult(Fail("InvalidAccessKeyId", "The AWS Access Key Id you provided does not exist in our records."));

        // The timestamp falls back to the Date header and then to empty text. It only enters the
        // string to sign, so a wrong value shows up as a signature mismatch.
        var amzDate = request.Headers["x-amz-date"].FirstOrDefault() ?? request.Headers.Date.FirstOrDefault() ?? "";
        // The payload hash is taken as the client declared it (a hex SHA-256 or UNSIGNED-PAYLOAD).
        var payloadHash = request.Headers["x-amz-content-sha256"].FirstOrDefault() ?? Hex(SHA256.HashData([]));

        var headerNames = signedHeaders.Split(';');
        var canonicalHeaders = new StringBuilder();
        foreach (var name in headerNames)
        {
            // Runs of spaces inside each value collapse to one and edge spaces drop, so "a  b "
            // becomes "a b". Several values of one header are joined with commas, and names are
            // used exactly as the client listed them.
            var values = request.Headers[name].Select(v => string.Join(' ', (v ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries)));
            canonicalHeaders.Append(name).Append(':').Append(string.Join(',', values)).Append('\n');
        }

        // Each canonical header line already ends in '\n', so joining with '\n' leaves the blank
        // line between the headers block and the signed-header list.
        var canonicalRequest = string.Join('\n',
            request.Method,
            CanonicalUri(request),
            CanonicalQuery(request.QueryString.Value),
            canonicalHeaders.ToString(),
            signedHeaders,
            payloadHash);
        // The full scope text, e.g. date/region/service/aws4_request, goes into the string to sign
        // unchanged.
        var scope = credentialParts[1];
        var stringToSign = $"{Algorithm}\n{amzDate}\n{scope}\n{Hex(SHA256.HashData(Encoding.UTF8.GetBytes(canonicalRequest)))}";

        // The signing key starts as "AWS4" plus the secret and is HMAC-chained over the scope
        // parts in order: date, then region, then service, then the terminator.
        var signingKey = Encoding.UTF8.GetBytes("AWS4" + key.SecretAccessKey);
        foreach (var part in scopeParts)
            signingKey = HMACSHA256.HashData(signingKey, Encoding.UTF8.GetBytes(part));
        var expected = Hex(HMACSHA256.HashData(signingKey, Encoding.UTF8.GetBytes(stringToSign)));

        // FixedTimeEquals returns false when the lengths differ. Because expected is lowercase
        // hex, a signature sent in uppercase does not match.
        if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(signature)))
            return Task.FromResult(Fail("SignatureDoesNotMatch", "The request signature we calculated does not match the signature you provided. Check your key and signing method."));

        // The Master records the key's LastUsedAt; the message never throws, so it is not awaited.
        _ = _hub.InvokeAsync("ReportAccessKeyUsed", key.AccessKeyId);
        return Task.FromResult(new SigV4Result
        {
            Success = true,
            UserId = key.UserId,
            Username = key.Username,
            Permissions = key.Permissions
        });
    }

    private static SigV4Result Fail(string code, string message) => new() { ErrorCode = code, ErrorMessage = message };

    /// <summary>
    /// The path as the client sent it, each segment decoded and re-encoded strictly, so "%2F" inside
    /// a segment and any client-side escaping style give the same canonical form.
    /// </summary>
    private static string CanonicalUri(HttpRequest request)
    {
        // The raw target is preferred so the path is compared as the client signed it, before the
        // server decodes it. An empty target, or one not starting with '/', falls back to PathBase
        // plus Path.
        var raw = request.HttpContext.Features.Get<IHttpRequestFeature>()?.RawTarget;
        var path = string.IsNullOrEmpty(raw) || !raw.StartsWith('/') ? (request.PathBase + request.Path).ToUriComponent() : raw.Split('?', 2)[0];
        // Each segment is decoded and then strictly encoded. For example, "/b/a+b" gives
        // "/b/a%2Bb", because UnescapeDataString leaves '+' as it is.
        return string.Join('/', path.Split('/').Select(s => UriEncode(Uri.UnescapeDataString(s))));
    }

    private static string CanonicalQuery(string? query)
    {
        // A missing query, or one that is just "?", gives an empty canonical query line.
        if (string.IsNullOrEmpty(query) || query == "?") return "";
        // Names and values are decoded and re-encoded, a name without '=' gets an empty value, and
        // pairs are sorted ordinally by name and then by value. For example, "?b=2&a&a=1" becomes
        // "a=&a=1&b=2".
        return string.Join('&', query.TrimStart('?')
            .Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Split('=', 2))
            .Select(p => (Name: UriEncode(Uri.UnescapeDataString(p[0])), Value: UriEncode(p.Length == 2 ? Uri.UnescapeDataString(p[1]) : "")))
            .OrderBy(p => p.Name, StringComparer.Ordinal)
            .ThenBy(p => p.Value, StringComparer.Ordinal)
            .Select(p => p.Name + "=" + p.Value));
    }

    /// <summary>SigV4 encoding: only A-Z a-z 0-9 - . _ ~ stay; every other UTF-8 byte becomes %XX.</summary>
    private static string UriEncode(string value)
    {
        var sb = new StringBuilder();
        foreach (var b in Encoding.UTF8.GetBytes(value))
        {
            // Each UTF-8 byte is cast to a char, so only ASCII bytes can be kept. A character such
            // as 'é' (bytes C3 A9) becomes "%C3%A9", and a space becomes "%20".
            var c = (char)b;
            if (char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_' or '~') sb.Append(c);
            else sb.Append('%').Append(b.ToString("X2"));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Lowercase hex is the form used for both the hashed canonical request and the final
    /// signature.
    /// </summary>
    private static string Hex(byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();
}
