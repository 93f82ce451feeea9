using System.Text.Json;
using GameCore.Shared.DTOs;

namespace GameCore.Node.Services;

/// <summary>
/// The node's copy of each repo's access list (privacy, default branch, token hashes with their
/// user and level), as the Master pushes it. Kept in "&lt;root&gt;/Git/.access.json" so a restart
/// keeps it; the Git HTTP backend checks requests against it.
/// </summary>
public class GitAccessCacheService
{
    private readonly IServiceProvider _services;
    private readonly ILogger<GitAccessCacheService> _logger;
    private readonly SemaphoreSlim _lock = new(1, 1);
    private readonly string _cachePath;

    private Dictionary<string, GitAccessSyncDto> _repos = new(StringComparer.Ordinal);

    public GitAccessCacheService(IServiceProvider services, IConfiguration config, ILogger<GitAccessCacheService> logger)
    {
        // The backend is resolved lazily from the provider because it depends on this cache.
        _services = services;
        _logger = logger;
        var rootDir = config["Node:RootDirectory"] ?? "/opt/GameCore";
        _cachePath = Path.Combine(rootDir, "Git", ".access.json");
    }

    public async Task LoadAsync()
    {
        if (!File.Exists(_cachePath)) return;
        var repos = JsonSerializer.Deserialize<List<GitAccessSyncDto>>(await File.ReadAllTextAsync(_cachePath)) ?? [];
        _repos = repos.ToDictionary(r => r.RepoSlug, StringComparer.Ordinal);
        _logger.LogInformation("Loaded Git access for {Count} repo(s) from cache", _repos.Count);
    }

    public GitAccessSyncDto? GetRepo(string slug) => _repos.GetValueOrDefault(slug);

    /// <summary>SyncGitAccess: replaces what is held for that one repo.</summary>
    public Task SyncAsync(GitAccessSyncDto sync) => UpdateAsync(repos => repos[sync.RepoSlug] = sync);

    /// <summary>
    /// SyncAllGitAccess: replaces everything, and creates the bare repos the Master knows but this
    /// node lacks (created while it was offline).
    /// </summary>
    public async Task SyncAllAsync(GitFullSyncDto sync)
    {
        var git = _services.GetRequiredService<GitHttpBackendService>();
        foreach (var repo in sync.Repos)
            if (!git.RepoExists(repo.Slug))
                await git.CreateRepoAsync(repo.Slug, repo.DefaultBranch);

        await UpdateAsync(repos =>
        {
            repos.Clear();
            foreach (var repo in sync.Repos)
                repos[repo.Slug] = sync.AccessByRepo.FirstOrDefault(a => a.RepoSlug == repo.Slug)
                    ?? new GitAccessSyncDto { RepoId = repo.RepoId, RepoSlug = repo.Slug, DefaultBranch = repo.DefaultBranch, IsPrivate = repo.IsPrivate };
        });
    }

    public Task RevokeTokenAsync(string tokenHash) => UpdateAsync(repos =>
    {
        foreach (var slug in repos.Keys.ToList())
        {
            var repo = repos[slug];
            repos[slug] = new GitAccessSyncDto
            {
                RepoId = repo.RepoId, RepoSlug = repo.RepoSlug, DefaultBranch = repo.DefaultBranch, IsPrivate = repo.IsPrivate,
                Entries = repo.Entries.Where(e => e.TokenHash != tokenHash).ToList()
            };
        }
    });

    private async Task UpdateAsync(Action<Dictionary<string, GitAccessSyncDto>> change)
    {
        await _lock.WaitAsync();
        try
        {
            // Changes are applied to a copy and swapped in, so readers never see a half-updated map.
            var repos = new Dictionary<string, GitAccessSyncDto>(_repos, StringComparer.Ordinal);
            change(repos);
            _repos = repos;
            Directory.CreateDirectory(Path.GetDirectoryName(_cachePath)!);
            var tmp = _cachePath + ".tmp";
            await File.WriteAllTextAsync(tmp, JsonSerializer.Serialize(repos.Values.ToList()));
            File.Move(tmp, _cachePath, overwrite: true);
        }
        finally
        {
            _lock.Release();
        }
    }
}
