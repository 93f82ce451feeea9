/*
 * Tests the node's bucket storage and git hosting over HTTP, with the node started and registered
 * for each test in InitializeAsync. Access rules reach the node only as fire-and-forget hub
 * messages, so each test first polls with Until until the node shows their effect, then asserts.
 * S3Async signs requests with AWS Signature Version 4 so they pass the node's key check, and
 * GitStatusAsync sends a Basic token to the git endpoints. GitAsync runs the git command line for
 * real pushes and clones, and usage and token reports come back as recorded hub calls matched with
 * WaitFor.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using GameCore.Shared.DTOs;
using GameCore.Shared.Enums;
using Microsoft.AspNetCore.SignalR;
using Xunit;

namespace GameCore.Tests.Node;

public class NodeStorageTests : NodeTestHost
{
    private readonly HttpClient _http = new();
    /// <summary>
    /// Set in InitializeAsync to the registered node's connection and used to send every hub
    /// message.
    /// </summary>
    private ISingleClientProxy _nodeClient = null!;

    public override async Task InitializeAsync()
    {
        // The base call starts the hub host first, since StartNode reads its URL.
        await base.InitializeAsync();
        StartNode();
        _nodeClient = await RegisteredNodeAsync();
    }

    /// <summary>Hub messages are fire-and-forget: retries until the node shows their effect.</summary>
    private static async Task<T> Until<T>(Func<Task<T>> probe, Func<T, bool> done)
    {
        // Probes up to 101 times, 100 ms apart. After the last probe it returns the value even if
        // unfinished, so the caller's assertion reports the real outcome.
        for (var i = 0; ; i++)
        {
            var value = await probe();
            if (done(value) || i == 100) return value;
            await Task.Delay(100);
        }
    }

    [Fact]
    public async Task S3_SignedPutGetList_RefusesBadSignatureUnknownKeyQuota_ForgetsReplacedKey()
    {
        var bucketId = Guid.NewGuid();
        var userId = Guid.NewGuid();
        await _nodeClient.SendAsync("CreateBucket", bucketId, "b1", false, (long?)1000);
        await _nodeClient.SendAsync("SyncBucketAccess", new List<BucketAccessEntryDto> { new()
        {
            AccessKeyId = "AK1", SecretAccessKey = "secret1", UserId = userId, Username = "alice",
            Permissions = [new BucketPermissionDto { BucketSlug = "b1", AccessLevel = AccessLevel.ReadWrite }]
        } });

        // Polls until the access sync has reached the node and the key can list the bucket.
        var listing = await Until(() => S3Async("GET", "/b1", "", "AK1", "secret1"), r => r.Status == 200);
        Assert.Equal(200, listing.Status);
        await WaitFor("ReportAccessKeyUsed", a => (string)a[0]! == "AK1");
        foreach (var key in new[] { "a/x.txt", "a/y.txt", "b%20c.txt" })
            Assert.Equal(200, (await S3Async("PUT", "/b1/" + key, "", "AK1", "secret1", "hello")).Status);
        // Three puts of "hello" at 5 bytes each make 3 × 5 = 15.
        await WaitFor("ReportBucketUsage", a => (Guid)a[0]! == bucketId && (long)a[1]! == 15);
        Assert.Equal("hello", (await S3Async("GET", "/b1/b%20c.txt", "", "AK1", "secret1")).Body);

        // Delimiter folds a/ into one common prefix; the continuation token resumes after it.
        var page1 = (await S3Async("GET", "/b1", "delimiter=%2F&list-type=2&max-keys=2", "AK1", "secret1")).Body;
        Assert.Contains("<Prefix>a/</Prefix>", page1);
        Assert.Contains("<NextContinuationToken>a/y.txt</NextContinuationToken>", page1);
        // The token is sent encoded (%2F) and the query keeps its names in sorted order, because
        // S3Async signs the query exactly as given.
        var page2 = (await S3Async("GET", "/b1", "continuation-token=a%2Fy.txt&delimiter=%2F&list-type=2&max-keys=2", "AK1", "secret1")).Body;
        Assert.Contains("<Key>b c.txt</Key>", page2);
        Assert.Contains("<IsTruncated>false</IsTruncated>", page2);
        // A prefix holding more keys than max-keys is listed once: the token skips all its keys.
        Assert.Contains("<NextContinuationToken>a/y.txt</NextContinuationToken>", (await S3Async("GET", "/b1", "delimiter=%2F&list-type=2&max-keys=1", "AK1", "secret1")).Body);

        // Concurrent puts each add their size to the bucket's usage.
        await Task.WhenAll(Enumerable.Range(0, 100).Select(i => S3Async("PUT", $"/b1/p/{i}.txt", "", "AK1", "secret1", "hello")));
        // Clearing first means the match below can only be a report made after the delete.
        Calls.Clear();
        Assert.Equal(204, (await S3Async("DELETE", "/b1/p/0.txt", "", "AK1", "secret1")).Status);
        await WaitFor("ReportBucketUsage", a => (Guid)a[0]! == bucketId && (long)a[1]! == 510);

        Assert.Contains("SignatureDoesNotMatch", (await S3Async("GET", "/b1", "", "AK1", "wrong")).Body);
        Assert.Contains("InvalidAccessKeyId", (await S3Async("GET", "/b1", "", "AK9", "secret1")).Body);
        var overQuota = await S3Async("PUT", "/b1/big.bin", "", "AK1", "secret1", new string('x', 2000));
        // 2000 bytes runs over the 1000 passed to CreateBucket, so the put is refused with 400.
        Assert.Equal((400, true), (overQuota.Status, overQuota.Body.Contains("QuotaExceeded")));

        // A sync naming the user replaces all of that user's keys: the old key is forgotten.
        await _nodeClient.SendAsync("SyncBucketAccess", new List<BucketAccessEntryDto> { new()
        {
            AccessKeyId = "AK2", SecretAccessKey = "secret2", UserId = userId, Username = "alice",
            Permissions = [new BucketPermissionDto { BucketSlug = "b1", AccessLevel = AccessLevel.ReadOnly }]
        } });
        // Polled until AK1 is refused, because the new sync is applied asynchronously.
        Assert.Contains("InvalidAccessKeyId", (await Until(() => S3Async("GET", "/b1", "", "AK1", "secret1"), r => r.Status == 403)).Body);
        Assert.Equal(200, (await S3Async("GET", "/b1/a/x.txt", "", "AK2", "secret2")).Status);
    }

    [Fact]
    public async Task Git_PushCloneWithToken_PrivateNeedsToken_ReadOnlyCannotPush_InternalApiCommits()
    {
        // The node is sent only lower-case hex SHA-256 hashes of tokens, so the test hashes the
        // same way when syncing, revoking and matching reports.
        string Hash(string token) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token))).ToLowerInvariant();
        await _nodeClient.SendAsync("CreateGitRepo", Guid.NewGuid(), "proj", "main", true);
        await _nodeClient.SendAsync("SyncGitAccess", new GitAccessSyncDto
        {
            RepoId = Guid.NewGuid(), RepoSlug = "proj", DefaultBranch = "main", IsPrivate = true,
            Entries = [new() { TokenHash = Hash("tok-rw"), Username = "alice", AccessLevel = AccessLevel.ReadWrite },
                       new() { TokenHash = Hash("tok-ro"), Username = "bob", AccessLevel = AccessLevel.ReadOnly }]
        });
        var refs = $"{NodeUrl}/git/proj.git/info/refs?service=";
        // Polls until the repo and its access entries are in place on the node.
        Assert.Equal(HttpStatusCode.OK, await Until(() => GitStatusAsync(refs + "git-upload-pack", "tok-rw"), s => s == HttpStatusCode.OK));

        var work = Path.Combine(Root, "work");
        Directory.CreateDirectory(work);
        File.WriteAllText(Path.Combine(work, "README.md"), "# Proj\n");
        Assert.Equal(0, await GitAsync(work, "init", "-q", "-b", "main"));
        Assert.Equal(0, await GitAsync(work, "add", "."));
        Assert.Equal(0, await GitAsync(work, "-c", "user.name=alice", "-c", "user.email=a@x", "commit", "-qm", "first"));
        Assert.Equal(0, await GitAsync(work, "push", $"http://alice:tok-rw@{NodeUrl[7..]}/git/proj.git", "main"));
        // a[2] is the pushed size, which must be positive.
        await WaitFor("ReportGitPush", a => (string)a[0]! == "proj" && (string)a[1]! == "alice" && (long)a[2]! > 0);
        await WaitFor("ReportGitTokenUsed", a => (string)a[0]! == Hash("tok-rw"));

        Assert.Equal(0, await GitAsync(Root, "clone", "-q", $"http://bob:tok-ro@{NodeUrl[7..]}/git/proj.git", "clone"));
        Assert.Equal("# Proj\n", File.ReadAllText(Path.Combine(Root, "clone", "README.md")));

        // Private without a token: 401 with a Basic challenge; read-only user asking to push: 403.
        var anonymous = await _http.GetAsync(refs + "git-upload-pack");
        Assert.Equal((HttpStatusCode.Unauthorized, "Basic"), (anonymous.StatusCode, anonymous.Headers.WwwAuthenticate.First().Scheme));
        Assert.Equal(HttpStatusCode.Forbidden, await GitStatusAsync(refs + "git-receive-pack", "tok-ro"));

        // Internal API: a web edit becomes a commit on the branch.
        _http.DefaultRequestHeaders.Add("X-Api-Key", "node-key");
        var commit = await _http.PostAsJsonAsync($"{NodeUrl}/api/git-internal/proj/file",
            new { branch = "main", path = "docs/a.txt", content = "edited", authorName = "admin", message = "Web edit" });
        Assert.Equal(HttpStatusCode.OK, commit.StatusCode);
        var log = await _http.GetFromJsonAsync<List<GitCommitDto>>($"{NodeUrl}/api/git-internal/proj/log");
        // The log lists the newest commit first, so the web edit sits on top of the pushed commit.
        Assert.Equal(["Web edit", "first"], log!.Select(c => c.Message));
        var tree = await _http.GetFromJsonAsync<List<GitTreeEntryDto>>($"{NodeUrl}/api/git-internal/proj/tree?path=docs");
        // "edited" is 6 bytes, which is the blob size reported for docs/a.txt.
        Assert.Equal(("a.txt", "blob", 6L), (tree![0].Name, tree[0].Type, tree[0].Size));

        // A revoked token is refused from then on.
        await _nodeClient.SendAsync("RevokeGitAccessToken", Hash("tok-rw"));
        Assert.Equal(HttpStatusCode.Unauthorized, await Until(() => GitStatusAsync(refs + "git-upload-pack", "tok-rw"), s => s == HttpStatusCode.Unauthorized));
    }

    /// <summary>
    /// The user name is fixed to "user", and the tok-rw check above still passes with it, so the
    /// node decides by the token.
    /// </summary>
    private async Task<HttpStatusCode> GitStatusAsync(string url, string token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Authorization = new("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("user:" + token)));
        return (await _http.SendAsync(request)).StatusCode;
    }

    private static async Task<int> GitAsync(string dir, params string[] args)
    {
        var psi = new ProcessStartInfo("git") { WorkingDirectory = dir };
        foreach (var a in args) psi.ArgumentList.Add(a);
        // Makes git fail instead of asking for credentials when it is refused, so a refused run
        // ends with a non-zero code rather than hanging.
        psi.Environment["GIT_TERMINAL_PROMPT"] = "0";
        using var git = Process.Start(psi)!;
        await git.WaitForExitAsync();
        return git.ExitCode;
    }

    /// <summary>Signs as the Master's BucketBrowseService does (UNSIGNED-PAYLOAD for bodies); path and query come strictly encoded, the query sorted.</summary>
    private async Task<(int Status, string Body)> S3Async(string method, string path, string query, string keyId, string secret, string? body = null)
    {
        var uri = new Uri(NodeUrl + path + (query.Length > 0 ? "?" + query : ""));
        var now = DateTime.UtcNow;
        var amzDate = now.ToString("yyyyMMddTHHmmssZ");
        var scope = $"{now:yyyyMMdd}/us-east-1/s3/aws4_request";
        // A GET has no body, so it signs the SHA-256 of empty input; a request with a body is
        // marked UNSIGNED-PAYLOAD and its body is not hashed.
        var payloadHash = body is null ? Convert.ToHexString(SHA256.HashData([])).ToLowerInvariant() : "UNSIGNED-PAYLOAD";
        // The host includes the port, and the same string is set as the Host header below, so the
        // client and the node sign the same value.
        var host = $"{uri.Host}:{uri.Port}";
        // The canonical request is the method, path and query, then the three signed headers in
        // lower case with their values, a blank line, the signed header list, and the payload
        // hash.
        var canonical = $"{method}\n{path}\n{query}\nhost:{host}\nx-amz-content-sha256:{payloadHash}\nx-amz-date:{amzDate}\n\nhost;x-amz-content-sha256;x-amz-date\n{payloadHash}";
        var toSign = $"AWS4-HMAC-SHA256\n{amzDate}\n{scope}\n{Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical))).ToLowerInvariant()}";
        var key = Encoding.UTF8.GetBytes("AWS4" + secret);
        // Derives the signing key by chaining HMAC-SHA256 over the scope parts (date, region,
        // service, then aws4_request), starting from "AWS4" plus the secret.
        foreach (var part in scope.Split('/')) key = HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(part));
        var signature = Convert.ToHexString(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(toSign))).ToLowerInvariant();

        using var request = new HttpRequestMessage(new HttpMethod(method), uri);
        request.Headers.Host = host;
        request.Headers.Add("x-amz-date", amzDate);
        request.Headers.Add("x-amz-content-sha256", payloadHash);
        // Added without header validation, so the value is sent exactly as built.
        request.Headers.TryAddWithoutValidation("Authorization",
            $"AWS4-HMAC-SHA256 Credential={keyId}/{scope}, SignedHeaders=host;x-amz-content-sha256;x-amz-date, Signature={signature}");
        if (body is not null) request.Content = new StringContent(body);
        var response = await _http.SendAsync(request);
        return ((int)response.StatusCode, await response.Content.ReadAsStringAsync());
    }
}
