/*
 * Carries out the Master's hub calls on the node: each method resolves the service that does the
 * work at call time and passes its result back as the hub answer. Most operations answer directly,
 * but a repository download finishes in the background and reports its outcome through
 * HubConnectionService.InvokeAsync. An agent update schedules the node's shutdown after answering.
 * That call, like the progress and completion messages sent during installs and backups, is
 * dropped while the connection is down. Git repository calls return no result to the Master and
 * only log success or failure.
 */
using System.Formats.Tar;
using System.IO.Compression;
using GameCore.Shared.DTOs;
using GameCore.Shared.Helpers;
using GameCore.Shared.Interfaces;

namespace GameCore.Node.Services;

/// <summary>
/// What the node does for each message the Master sends over the hub. Services are resolved on use,
/// so the hub connection can be built before them.
/// </summary>
public class NodeHubHandler : INodeHub
{
    private readonly IServiceProvider _services;
    private readonly IConfiguration _config;
    private readonly ILogger<NodeHubHandler> _logger;

    public NodeHubHandler(IServiceProvider services, IConfiguration config, ILogger<NodeHubHandler> logger)
    {
        _services = services;
        _config = config;
        _logger = logger;
    }

    /// <summary>
    /// Throws if T is not registered, so a missing service fails that single hub call rather than
    /// the node's start-up.
    /// </summary>
    private T Get<T>() where T : notnull => _services.GetRequiredService<T>();
    /// <summary>
    /// Resolved lazily because HubConnectionService constructs this handler inside its own
    /// constructor, before it could be resolved.
    /// </summary>
    private HubConnectionService Hub => Get<HubConnectionService>();
    /// <summary>
    /// Same setting and default as RegisterAsync in HubConnectionService. The two must agree so
    /// that the root reported to the Master matches the one used here for metrics and installs.
    /// </summary>
    private string RootDirectory => _config["Node:RootDirectory"] ?? "/opt/GameCore";

    // ── INodeHub ──────────────────────────────────────────────────────────────

    public Task<bool> StartServer(Guid serverId, string executable, string arguments) =>
        Get<ProcessRunnerService>().StartAsync(serverId, executable, arguments);

    /// <summary>
    /// The default of true only applies to direct callers; the hub binding always passes graceful
    /// explicitly.
    /// </summary>
    public Task<bool> StopServer(Guid serverId, bool graceful = true) =>
        Get<ProcessRunnerService>().StopAsync(serverId, graceful);

    public Task<bool> RestartServer(Guid serverId) => Get<ProcessRunnerService>().RestartAsync(serverId);

    public Task SendInput(Guid serverId, string input) => Get<ProcessRunnerService>().SendInputAsync(serverId, input);

    public Task<DirectoryListingDto> GetDirectoryContents(string relativePath) => Get<FileSystemService>().GetDirectoryContentsAsync(relativePath);

    public Task<string> ReadFile(string relativePath) => Get<FileSystemService>().ReadFileAsync(relativePath);

    public Task<bool> WriteFile(string relativePath, string content) => Get<FileSystemService>().WriteFileAsync(relativePath, content);

    public Task<bool> DeleteFile(string relativePath) => Get<FileSystemService>().DeleteFileAsync(relativePath);

    public Task<bool> CreateDirectory(string relativePath) => Get<FileSystemService>().CreateDirectoryAsync(relativePath);

    /// <summary>
    /// Metrics are gathered for RootDirectory.
    /// </summary>
    public Task<SystemMetricsDto> GetSystemMetrics() => Get<SystemInfoService>().GetMetricsAsync(RootDirectory);

    /// <summary>
    /// Installs with no server id, validate false and forceWindowsPlatform false. The answer is
    /// true when InstallOrUpdateAsync returns any non-null string.
    /// </summary>
    public async Task<bool> InstallGame(int appId, string installPath, string? login = null) =>
        await Get<SteamCmdService>().InstallOrUpdateAsync(null, appId, installPath, validate: false, forceWindowsPlatform: false, login) != null;

    /// <summary>
    /// Same call as InstallGame, but with validate true and no login.
    /// </summary>
    public async Task<bool> UpdateGame(int appId, string installPath) =>
        await Get<SteamCmdService>().InstallOrUpdateAsync(null, appId, installPath, validate: true, forceWindowsPlatform: false) != null;

    /// <summary>
    /// The Master gets the result text either way. BackupComplete, with the file's full local path
    /// and its size in bytes, is sent only when CreateBackupAsync produced a file.
    /// </summary>
    public async Task<string> BackupServer(Guid serverId, string backupPath)
    {
        var (message, file) = await Get<FileSystemService>().CreateBackupAsync(backupPath, "backup");
        if (file != null)
            await Hub.InvokeAsync(nameof(INodeClient.BackupComplete), serverId, file, new FileInfo(file).Length);
        return message;
    }

    // ── Installs, repository packages, bucket backups, agent update ───────────

    public Task<string?> InstallSteamApp(Guid serverId, int appId, string installPath, bool forceWindowsPlatform, bool validate) =>
        Get<SteamCmdService>().InstallOrUpdateAsync(serverId, appId, installPath, validate, forceWindowsPlatform);

    public List<string> GetAvailableVersions(string gameId) => Get<RepositoryService>().GetAvailableVersions(gameId);

    /// <summary>Downloads in the background and answers with DownloadComplete.</summary>
    public Task DownloadToRepository(string gameId, string url)
    {
        // The task is discarded so the hub call returns at once and the Master is not held for the
        // length of the download. The outcome comes back as DownloadComplete(gameId, fileName,
        // success, error). Exceptions are caught inside so the task never faults unobserved, and a
        // failure sends an empty file name with the exception message.
        _ = Task.Run(async () =>
        {
            try
            {
                var fileName = await Get<RepositoryService>().DownloadToRepositoryAsync(gameId, url);
                await Hub.InvokeAsync("DownloadComplete", gameId, fileName, true, null);
            }
            catch (Exception ex)
            {
                await Hub.InvokeAsync("DownloadComplete", gameId, "", false, ex.Message);
            }
        });
        return Task.CompletedTask;
    }

    /// <summary>Extracts a repository package (.zip or .tar.gz) into &lt;root&gt;/Servers/installPath.</summary>
    public async Task<bool> InstallFromRepository(Guid serverId, string gameId, string fileName, string installPath)
    {
        // Null from either lookup means the package or the target path was not accepted. Either
        // case returns false before any progress message is sent or any file is written.
        var package = Get<RepositoryService>().GetVersionFilePath(gameId, fileName);
        var target = PathNormalizer.SafeCombine(Path.Combine(RootDirectory, "Servers"), installPath);
        if (package == null || target == null)
        {
            _logger.LogWarning("Cannot install package {GameId}/{File} into {Path}", gameId, fileName, installPath);
            return false;
        }
        // Resolved once, so all three progress messages go through the same instance.
        var hub = Hub;
        try
        {
            await hub.InvokeAsync(nameof(INodeClient.InstallProgress), serverId, 0, $"Extracting {fileName}");
            Directory.CreateDirectory(target);
            // Only names ending exactly in .tar.gz (case-sensitive) take the tar path. For
            // example, game-1.2.tar.gz is untarred directly into target, while game-1.2.zip or any
            // other name goes to the zip restore.
            if (fileName.EndsWith(".tar.gz"))
            {
                // The GZipStream owns the file stream and closes it when disposed at the end of
                // this block.
                await using var gzip = new GZipStream(File.OpenRead(package), CompressionMode.Decompress);
                await TarFile.ExtractToDirectoryAsync(gzip, target, overwriteFiles: true);
            }
            else
            {
                await using var zip = File.OpenRead(package);
                // The restore takes the relative installPath and reports its outcome as text.
                // Anything not starting with "Restore completed" is thrown, so the catch logs it
                // and sends the failure progress.
                var result = await Get<FileSystemService>().RestoreFromStreamAsync(installPath, zip);
                if (!result.StartsWith("Restore completed")) throw new IOException(result);
            }
            await hub.InvokeAsync(nameof(INodeClient.InstallProgress), serverId, 100, $"Installed {fileName}");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Installing {File} into {Path} failed", fileName, target);
            // Progress drops back to 0 with the error text, and the hub answer is false.
            await hub.InvokeAsync(nameof(INodeClient.InstallProgress), serverId, 0, $"Install failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>Backs the server folder up to a zip and puts it into a bucket on this node; returns the object key.</summary>
    public async Task<string?> BackupServerToBucket(Guid serverId, string serverPath, string bucketSlug)
    {
        // The bucket is checked before the zip is created, so a missing bucket costs no backup
        // work.
        var s3 = Get<S3Service>();
        if (!await s3.BucketExistsAsync(bucketSlug))
        {
            _logger.LogWarning("Backup target bucket {Slug} does not exist on this node", bucketSlug);
            return null;
        }
        var (message, file) = await Get<FileSystemService>().CreateBackupAsync(serverPath, "backup");
        if (file == null)
        {
            _logger.LogWarning("Backup of {Path} failed: {Message}", serverPath, message);
            return null;
        }
        // Objects are grouped per server. For example, server id S and a local file backup.zip
        // give the key backups/S/backup.zip.
        var key = $"backups/{serverId}/{Path.GetFileName(file)}";
        (string ETag, long BucketUsedBytes)? put;
        // The upload stream is closed before the size is read and the messages are sent. A null
        // answer from PutObjectAsync returns null with nothing reported.
        await using (var stream = File.OpenRead(file))
            put = await s3.PutObjectAsync(bucketSlug, key, stream, "application/zip", null);
        if (put == null) return null;

        // Usage is reported only when the access cache knows the bucket, since the message needs
        // the BucketId and only the cache supplies it.
        if (Get<BucketAccessCacheService>().TryGetBucketMeta(bucketSlug, out var meta) && meta != null)
            await Hub.InvokeAsync("ReportBucketUsage", meta.BucketId, put.Value.BucketUsedBytes);
        // Unlike BackupServer, BackupComplete here carries the object key, not the local path.
        await Hub.InvokeAsync(nameof(INodeClient.BackupComplete), serverId, key, new FileInfo(file).Length);
        return key;
    }

    /// <summary>Downloads the agent artifact (zip), unpacks it over the running binaries and stops the agent so its service manager restarts it.</summary>
    public async Task<bool> UpdateAgent(string artifactUrl)
    {
        // A random 32-hex-digit name in the temp folder keeps concurrent updates from writing to
        // the same file.
        var zipPath = Path.Combine(Path.GetTempPath(), $"gamecore-node-{Guid.NewGuid():N}.zip");
        try
        {
            // A dedicated client with a 10-minute timeout, disposed after the download. The file
            // is fully written and closed before extraction starts.
            using (var client = new HttpClient { Timeout = TimeSpan.FromMinutes(10) })
            await using (var file = File.Create(zipPath))
            await using (var body = await client.GetStreamAsync(artifactUrl))
                await body.CopyToAsync(file);

            // Unpacks over the directory the agent runs from.
            UpdateArchive.ExtractOver(zipPath, AppContext.BaseDirectory);
            _logger.LogInformation("Agent update from {Url} unpacked; stopping to restart", artifactUrl);
            // Shutdown starts 1 s later on a background task, so this method returns true to the
            // Master before StopApplication is called.
            _ = Task.Run(async () =>
            {
                await Task.Delay(TimeSpan.FromSeconds(1));
                Get<IHostApplicationLifetime>().StopApplication();
            });
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Agent update from {Url} failed", artifactUrl);
            return false;
        }
        finally
        {
            // Runs on success and on failure, removing the downloaded zip once extraction has
            // finished or failed.
            if (File.Exists(zipPath)) File.Delete(zipPath);
        }
    }

    // ── Buckets and Git repositories ──────────────────────────────────────────

    public Task CreateBucket(Guid bucketId, string slug, bool isPublic, long? quotaBytes) =>
        Get<BucketAccessCacheService>().ApplyBucketAsync(bucketId, slug, isPublic, quotaBytes);

    /// <summary>
    /// Create and update share ApplyBucketAsync, so both apply the same id, slug, visibility and
    /// quota.
    /// </summary>
    public Task UpdateBucketMeta(Guid bucketId, string slug, bool isPublic, long? quotaBytes) =>
        Get<BucketAccessCacheService>().ApplyBucketAsync(bucketId, slug, isPublic, quotaBytes);

    public Task DeleteBucket(Guid bucketId, string slug) => Get<BucketAccessCacheService>().RemoveBucketAsync(bucketId, slug);

    public Task SyncBucketAccess(List<BucketAccessEntryDto> entries) => Get<BucketAccessCacheService>().SyncAccessAsync(entries);

    public Task SyncAllBucketAccess(BucketFullSyncDto sync) => Get<BucketAccessCacheService>().SyncAllAsync(sync);

    public async Task CreateGitRepo(Guid repoId, string slug, string defaultBranch, bool isPrivate) =>
        LogResult(await Get<GitHttpBackendService>().CreateRepoAsync(slug, defaultBranch), "create", slug);

    public async Task ImportGitRepo(Guid repoId, string slug, string sourceUrl, string? sourceUsername, string? sourcePassword) =>
        LogResult(await Get<GitHttpBackendService>().ImportRepoAsync(slug, sourceUrl, sourceUsername, sourcePassword), "import", slug);

    /// <summary>
    /// ForkRepoAsync takes the source slug first, then the new slug.
    /// </summary>
    public async Task ForkGitRepo(Guid repoId, string slug, string sourceSlug, string defaultBranch, bool isPrivate) =>
        LogResult(await Get<GitHttpBackendService>().ForkRepoAsync(sourceSlug, slug), "fork", slug);

    public async Task DeleteGitRepo(Guid repoId, string slug) =>
        LogResult(await Get<GitHttpBackendService>().DeleteRepoAsync(slug), "delete", slug);

    public Task SyncGitAccess(GitAccessSyncDto sync) => Get<GitAccessCacheService>().SyncAsync(sync);

    public Task SyncAllGitAccess(GitFullSyncDto sync) => Get<GitAccessCacheService>().SyncAllAsync(sync);

    public Task RevokeGitAccessToken(string tokenHash) => Get<GitAccessCacheService>().RevokeTokenAsync(tokenHash);

    /// <summary>
    /// Only logged; no state on the node changes.
    /// </summary>
    public Task NodeStatusChanged(Guid nodeId, bool isOnline)
    {
        _logger.LogInformation("Master reports node {NodeId} {State}", nodeId, isOnline ? "online" : "offline");
        return Task.CompletedTask;
    }

    /// <summary>
    /// The Git calls return a plain Task, so their success or failure reaches only the node's log,
    /// never the Master.
    /// </summary>
    private void LogResult(bool ok, string action, string slug)
    {
        if (ok) _logger.LogInformation("Git repo {Slug}: {Action} done", slug, action);
        else _logger.LogWarning("Git repo {Slug}: {Action} failed", slug, action);
    }
}
