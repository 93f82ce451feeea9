/*
 * Builds and runs the node agent's web host. It lifts Kestrel's body-size cap, optionally adds a
 * JSON config file named after --config, and registers singleton services plus two hosted workers.
 * Only requests under /api/files and /api/git-internal pass through an API-key check before
 * reaching their file or Git handlers. The Git smart HTTP and S3-style routes are mapped beside
 * them. Before the host runs, Git and bucket access caches load inside separate try blocks, so a
 * failure is logged and startup continues. SteamCMD installation runs in the background once the
 * host has started.
 */
using GameCore.Node;
using GameCore.Node.Endpoints;
using GameCore.Node.Services;

var builder = WebApplication.CreateBuilder(args);

// Setting the limit to null removes Kestrel's default request-body cap for every request, so large
// object PUTs or Git push bodies are not rejected for size.
builder.WebHost.ConfigureKestrel(options => { options.Limits.MaxRequestBodySize = null; });

// Support running as a Windows service
builder.Host.UseWindowsService(options => { options.ServiceName = "GameCore Node Agent"; });

// Takes the argument right after the first "--config": for args ["--config", "node.json"] this
// gives "node.json", and it is null when the flag is absent or is the last argument.
var configPath = args.SkipWhile(a => a != "--config").Skip(1).FirstOrDefault();
// A missing file is silently skipped. A loaded file is added after the default sources, so its
// keys override them.
if (!string.IsNullOrEmpty(configPath) && File.Exists(configPath)) {
    builder.Configuration.AddJsonFile(configPath, optional: false, reloadOnChange: true);
    Console.WriteLine($"Loaded custom configuration from: {configPath}");
}

builder.Services.AddSingleton<HubConnectionService>();
builder.Services.AddSingleton<ProcessRunnerService>();
builder.Services.AddSingleton<FileSystemService>();
builder.Services.AddSingleton<SystemInfoService>();
builder.Services.AddSingleton<SteamCmdService>();
builder.Services.AddSingleton<RepositoryService>();
builder.Services.AddSingleton<GitAccessCacheService>();
builder.Services.AddSingleton<GitHttpBackendService>();
builder.Services.AddSingleton<BucketAccessCacheService>();
builder.Services.AddSingleton<S3Service>();
builder.Services.AddSingleton<AwsSigV4Verifier>();
builder.Services.AddHttpClient<LicensingService>();

// The factory builds the singleton from container services, so the instance other services inject
// is the same one the host starts on the next line.
builder.Services.AddSingleton<LicensingService>(sp => {
    var httpClient = sp.GetRequiredService<HttpClient>();
    var config = sp.GetRequiredService<IConfiguration>();
    var logger = sp.GetRequiredService<ILogger<LicensingService>>();
    return new LicensingService(httpClient, config, logger);
});
builder.Services.AddHostedService(sp => sp.GetRequiredService<LicensingService>());

builder.Services.AddHostedService<Worker>();

var app = builder.Build();

// API Key authentication middleware for the file and internal Git API routes
var apiKey = app.Configuration["Node:ApiKey"];
// The key is read once at build time, so a later reload of Node:ApiKey from the config file does
// not change what this check expects.
app.Use(async (context, next) => {
    // StartsWithSegments matches whole path segments: "/api/files/list" is checked, but
    // "/api/filesx" is not.
    if (context.Request.Path.StartsWithSegments("/api/files") || context.Request.Path.StartsWithSegments("/api/git-internal")) {
        // A missing header becomes an empty string, which then fails the length check or the byte
        // comparison.
        var key = context.Request.Headers["X-Api-Key"].FirstOrDefault() ?? "";
        var expectedKey = apiKey ?? "";
        var keyBytes = System.Text.Encoding.UTF8.GetBytes(key);
        var expectedBytes = System.Text.Encoding.UTF8.GetBytes(expectedKey);
        // An empty or absent configured key lets no request in.
        // FixedTimeEquals compares equal-length inputs in time that does not depend on where they
        // differ. Comparing the lengths first only short-circuits on a mismatch.
        if (expectedBytes.Length == 0 || keyBytes.Length != expectedBytes.Length || !System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(keyBytes, expectedBytes)) {
            context.Response.StatusCode = 401;
            await context.Response.WriteAsync("Unauthorized");
            return;
        }
    }
    // Paths outside the two prefixes reach their endpoints without any key check here.
    await next();
});


// File API endpoints served by the agent
app.MapGet("/api/files/list", async (string path, FileSystemService fs) => {
    // path is a non-nullable query parameter, so a request without it is rejected with 400 before
    // this handler runs.
    var result = await fs.GetDirectoryContentsAsync(path);
    return Results.Ok(result);
});

app.MapGet("/api/files/read", async (string path, FileSystemService fs) => {
    var content = await fs.ReadFileAsync(path);
    return Results.Text(content);
});

// The body is bound from JSON into FileWriteRequest.
app.MapPost("/api/files/write", async (FileWriteRequest request, FileSystemService fs) => {
    var success = await fs.WriteFileAsync(request.Path, request.Content);
    return Results.Ok(success);
});

app.MapDelete("/api/files/delete", async (string path, FileSystemService fs) => {
    var success = await fs.DeleteFileAsync(path);
    return Results.Ok(success);
});

// Git HTTP backend (smart HTTP protocol)
app.MapMethods("/git/{slug}/{**gitPath}", ["GET", "POST"], async (HttpContext ctx, string slug, GitHttpBackendService git) => {
    var rawPath = ctx.GetRouteValue("gitPath") as string ?? "";
    // The catch-all route value has no leading slash; restore it so the path passed on is rooted.
    var gitPath = "/" + rawPath;
    await git.HandleRequestAsync(ctx, slug, gitPath);
});

// Git internal managed operations
app.MapGet("/api/git-internal/{slug}/tree", async (string slug, string? @ref, string? path, GitHttpBackendService git) => {
    // A null result from the service becomes 404. An omitted path is passed as an empty string.
    var entries = await git.GetTreeAsync(slug, @ref, path ?? "");
    if (entries == null) return Results.NotFound();
    return Results.Ok(entries);
});

app.MapGet("/api/git-internal/{slug}/log", async (string slug, string? @ref, int? limit, GitHttpBackendService git) => {
    // An omitted limit defaults to 50 commits.
    var commits = await git.GetLogAsync(slug, @ref, limit ?? 50);
    if (commits == null) return Results.NotFound();
    return Results.Ok(commits);
});

app.MapGet("/api/git-internal/{slug}/branches", async (string slug, GitHttpBackendService git) => {
    var branches = await git.GetBranchesAsync(slug);
    if (branches == null) return Results.NotFound();
    return Results.Ok(branches);
});

app.MapGet("/api/git-internal/{slug}/readme", async (string slug, string? @ref, GitHttpBackendService git) => {
    var readme = await git.GetReadmeAsync(slug, @ref);
    if (readme == null) return Results.NotFound();
    return Results.Text(readme);
});

app.MapGet("/api/git-internal/{slug}/file", async (string slug, string? @ref, string path, GitHttpBackendService git) => {
    var result = await git.GetFileContentAsync(slug, @ref, path);
    if (result == null) return Results.NotFound();
    // The nullable result is unwrapped and serialized as an object with content and isBinary
    // fields.
    return Results.Ok(new { content = result.Value.Content, isBinary = result.Value.Binary });
});

app.MapGet("/api/git-internal/{slug}/raw", async (HttpContext ctx, string slug, string? @ref, string path, GitHttpBackendService git) => {
    // The service writes the response directly, so this handler returns no result.
    await git.WriteFileRawAsync(ctx, slug, @ref, path);
});

app.MapPost("/api/git-internal/{slug}/file", async (string slug, GitFileCommitRequest req, GitHttpBackendService git) => {
    var ok = await git.CommitFileAsync(slug, req.Branch, req.Path, req.Content, req.AuthorName, req.Message);
    // A false result gives a 400 with no body.
    return ok ? Results.Ok() : Results.BadRequest();
});

// S3-compatible API (AWS Signature Version 4)
app.MapGet("/", S3Endpoints.ListBuckets);
// Literal segments outrank route parameters, so "/health", "/api/..." and "/git/..." are matched
// before these catch-all bucket and key patterns.
app.MapPut("/{bucket}", S3Endpoints.CreateBucket);
app.MapDelete("/{bucket}", S3Endpoints.DeleteBucket);
app.MapMethods("/{bucket}", ["HEAD"], S3Endpoints.HeadBucket);
app.MapGet("/{bucket}", S3Endpoints.ListObjectsV2);
app.MapPut("/{bucket}/{**key}", S3Endpoints.PutObject);
app.MapGet("/{bucket}/{**key}", S3Endpoints.GetObject);
app.MapMethods("/{bucket}/{**key}", ["HEAD"], S3Endpoints.HeadObject);
app.MapDelete("/{bucket}/{**key}", S3Endpoints.DeleteObject);

// Health check
app.MapGet("/health", () => Results.Ok("OK"));

Console.WriteLine("------------------------------------------------");
Console.WriteLine("Node Server starting host...");
Console.WriteLine("------------------------------------------------");

var lifetime = app.Services.GetRequiredService<IHostApplicationLifetime>();
// The callback hands the work to Task.Run and returns at once, so server startup is not held up. A
// failed install is only logged.
lifetime.ApplicationStarted.Register(() => {
    _ = Task.Run(async () => {
        var steamCmdService = app.Services.GetRequiredService<SteamCmdService>();
        var startupLogger = app.Services.GetRequiredService<ILogger<Program>>();
        try {
            await steamCmdService.EnsureSteamCmdInstalledAsync();
        } catch (Exception ex) {
            startupLogger.LogError(ex, "Failed to install SteamCMD during background init — game installations may not work");
        }
    });
});

// Initialize Git HTTP hosting before the host runs
try {
    // If Git is not available, the access-cache load below is skipped, but the host still starts.
    var gitBackend = app.Services.GetRequiredService<GitHttpBackendService>();
    await gitBackend.EnsureGitAvailableAsync();
    var gitCache = app.Services.GetRequiredService<GitAccessCacheService>();
    await gitCache.LoadAsync();
} catch (Exception ex) {
    var logger = app.Services.GetRequiredService<ILogger<Program>>();
    logger.LogError(ex, "Failed to initialize Git repo hosting");
}

try {
    // Its own try block lets bucket access load even when Git initialization failed.
    var bucketCache = app.Services.GetRequiredService<BucketAccessCacheService>();
    await bucketCache.LoadAsync();
} catch (Exception ex) {
    var logger = app.Services.GetRequiredService<ILogger<Program>>();
    logger.LogError(ex, "Failed to initialize S3 bucket hosting");
}

// Starts the server and waits until the host shuts down.
await app.RunAsync();
