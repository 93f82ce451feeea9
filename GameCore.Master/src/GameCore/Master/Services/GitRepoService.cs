/*
 * Keeps Git repository records in the database and drives the nodes that hold the actual
 * repositories. Create, import and fork each validate a slug and save the repo together with an
 * Admin assignment for its creator. They then log the activity, send a SignalR instruction to the
 * owning node's connection if it has one, and push that repo's access list. Reads build DTOs with
 * star and fork counts. The source-browser methods call the owning node's HTTP API with its stored
 * key, and most of them turn failures into null or false. Every method opens its own database
 * context from the factory, so no entity state is shared between calls.
 */
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using GameCore.Master.Data;
using GameCore.Master.Hubs;
using GameCore.Master.Models;
using GameCore.Shared.DTOs;
using GameCore.Shared.Enums;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

namespace GameCore.Master.Services;

/// <summary>
/// Manages Git repositories with:
///  - Slug validation (DB-backed global uniqueness + format rules)
///  - SignalR instruction dispatch to the owning Node (agent)
/// </summary>
public class GitRepoService
{
    /// <summary>
    /// Lowercase alphanumeric, hyphens and underscores only, 3-100 chars,
    /// starting and ending with a letter or digit.
    /// </summary>
    private static readonly Regex SlugPattern = new(@"^[a-z0-9][a-z0-9-_]{1,98}[a-z0-9]$", RegexOptions.Compiled);

    /// <summary>
    /// Reserved names that collide with the platform's own routes and
    /// subdomains, so they're off-limits as repo slugs.
    /// </summary>
    private static readonly HashSet<string> ReservedSlugs = new(StringComparer.OrdinalIgnoreCase)
    {
        "health", "api", "git", "s3",
    };

    /// <summary>
    /// Each public method creates and disposes its own context from this factory, so the service
    /// keeps no tracked entities between calls.
    /// </summary>
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    /// <summary>
    /// Used to address one node connection at a time. The connection id comes from
    /// NodeHub.GetConnectionForNode, and a null id is treated as the node being offline.
    /// </summary>
    private readonly IHubContext<NodeHub> _hubContext;
    private readonly ILogger<GitRepoService> _logger;
    private readonly ActivityLogService _activityLog;
    private readonly string _domainSuffix;

    public GitRepoService(
        IDbContextFactory<AppDbContext> dbFactory,
        IHubContext<NodeHub> hubContext,
        ILogger<GitRepoService> logger,
        ActivityLogService activityLog,
        IConfiguration config)
    {
        _dbFactory = dbFactory;
        _hubContext = hubContext;
        _logger = logger;
        _activityLog = activityLog;
        // The public-facing domain suffix, used for a node's public host
        // ({node-name}.{suffix}) and for the unified Git platform's host (git.{suffix}).
        _domainSuffix = config["Git:BaseDomain"] ?? "platform.example";
    }

    /// <summary>
    /// Both checks must pass. "my-repo" is accepted, "ab" fails the length rule, "-abc" fails the
    /// first-character rule, and "api" matches the pattern but is reserved. The reserved set
    /// ignores case, though the pattern already rejects uppercase.
    /// </summary>
    public static bool IsValidSlug(string slug) =>
        SlugPattern.IsMatch(slug) && !ReservedSlugs.Contains(slug);

    /// <summary>The public host a node is reachable at: {lowercased name}.{suffix}.</summary>
    public string GetNodePublicHost(string nodeName) => $"{nodeName.ToLowerInvariant()}.{_domainSuffix}";

    /// <summary>
    /// The unified git.<domain> platform never exposes a per-node host -
    /// every repo's clone URL is derived from its slug alone.
    /// </summary>
    public string GetUnifiedCloneUrl(string slug) => $"https://git.{_domainSuffix}/{slug}.git";

    // ─── Query ────────────────────────────────────────────────────────────────

    public async Task<List<GitRepoDto>> GetAllAsync(Guid? viewerUserId = null)
    {
        // Node, creator and fork source are eager-loaded because ToDto reads r.Node.Name, the
        // creator's username and the source slug from them.
        await using var db = await _dbFactory.CreateDbContextAsync();
        var repos = await db.GitRepos
            .Include(r => r.Node)
            .Include(r => r.CreatedByUser)
            .Include(r => r.ForkedFromRepo)
            .ToListAsync();
        // The count maps cover every repo in the table, so one grouped query per map serves the
        // whole list instead of three queries per repo.
        var (forkCounts, starCounts, starredByViewer) = await LoadCountsAsync(db, viewerUserId);
        return repos.Select(r => ToDto(r, forkCounts, starCounts, starredByViewer)).ToList();
    }

    public async Task<List<GitRepoDto>> GetForNodeAsync(Guid nodeId, Guid? viewerUserId = null)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var repos = await db.GitRepos
            .Where(r => r.NodeId == nodeId)
            .Include(r => r.Node)
            .Include(r => r.CreatedByUser)
            .Include(r => r.ForkedFromRepo)
            .ToListAsync();
        // Counts are loaded for all repos, not just this node's. ToDto only looks up the ids it
        // needs, so the other entries are simply never read.
        var (forkCounts, starCounts, starredByViewer) = await LoadCountsAsync(db, viewerUserId);
        return repos.Select(r => ToDto(r, forkCounts, starCounts, starredByViewer)).ToList();
    }

    public async Task<GitRepoDto?> GetByIdAsync(Guid id, Guid? viewerUserId = null)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var r = await db.GitRepos
            .Include(r => r.Node)
            .Include(r => r.CreatedByUser)
            .Include(r => r.ForkedFromRepo)
            .FirstOrDefaultAsync(r => r.Id == id);
        // A single repo goes through ToDtoSingleAsync, which counts with targeted queries rather
        // than grouping the whole star and fork tables.
        return r is null ? null : await ToDtoSingleAsync(db, r, viewerUserId);
    }

    public async Task<GitRepoDto?> GetBySlugAsync(string slug, Guid? viewerUserId = null)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var r = await db.GitRepos
            .Include(r => r.Node)
            .Include(r => r.CreatedByUser)
            .Include(r => r.ForkedFromRepo)
            .FirstOrDefaultAsync(r => r.Slug == slug);
        return r is null ? null : await ToDtoSingleAsync(db, r, viewerUserId);
    }

    private static async Task<(Dictionary<Guid, int> Forks, Dictionary<Guid, int> Stars, HashSet<Guid> StarredByViewer)> LoadCountsAsync(AppDbContext db, Guid? viewerUserId)
    {
        // Every repo with a ForkedFromRepoId adds one to its source's count, so a repo forked
        // twice maps to 2. Repos never forked have no key at all.
        var forkCounts = await db.GitRepos.Where(r => r.ForkedFromRepoId != null)
            .GroupBy(r => r.ForkedFromRepoId!.Value)
            .Select(g => new { RepoId = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.RepoId, x => x.Count);
        var starCounts = await db.GitRepoStars
            .GroupBy(s => s.RepoId)
            .Select(g => new { RepoId = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.RepoId, x => x.Count);
        // Without a viewer the set is empty, so every DTO gets IsStarredByViewer = false.
        HashSet<Guid> starred = viewerUserId.HasValue
            ? (await db.GitRepoStars.Where(s => s.UserId == viewerUserId).Select(s => s.RepoId).ToListAsync()).ToHashSet()
            : [];
        return (forkCounts, starCounts, starred);
    }

    private async Task<GitRepoDto> ToDtoSingleAsync(AppDbContext db, GitRepo r, Guid? viewerUserId)
    {
        // Same three values as LoadCountsAsync but for one repo. The starred check short-circuits
        // and skips its query when there is no viewer.
        var forkCount = await db.GitRepos.CountAsync(x => x.ForkedFromRepoId == r.Id);
        var starCount = await db.GitRepoStars.CountAsync(x => x.RepoId == r.Id);
        var isStarred = viewerUserId.HasValue && await db.GitRepoStars.AnyAsync(x => x.RepoId == r.Id && x.UserId == viewerUserId);
        return ToDto(r, forkCount, starCount, isStarred);
    }

    /// <summary>
    /// GetValueOrDefault gives 0 for a repo missing from a map, which is how unforked or unstarred
    /// repos show zero counts.
    /// </summary>
    private GitRepoDto ToDto(GitRepo r, Dictionary<Guid, int> forkCounts, Dictionary<Guid, int> starCounts, HashSet<Guid> starredByViewer) =>
        ToDto(r, forkCounts.GetValueOrDefault(r.Id), starCounts.GetValueOrDefault(r.Id), starredByViewer.Contains(r.Id));

    /// <summary>
    /// r.Node must be loaded, since NodeName is read without a null check, and every caller here
    /// includes it. A missing creator falls back to an empty username, and the clone URL is built
    /// from the slug alone.
    /// </summary>
    private GitRepoDto ToDto(GitRepo r, int forkCount, int starCount, bool isStarredByViewer) => new()
    {
        Id = r.Id,
        NodeId = r.NodeId,
        NodeName = r.Node.Name,
        Name = r.Name,
        Slug = r.Slug,
        Description = r.Description,
        DefaultBranch = r.DefaultBranch,
        IsPrivate = r.IsPrivate,
        CreatedAt = r.CreatedAt,
        CloneUrlHttp = GetUnifiedCloneUrl(r.Slug),
        PrimaryLanguage = r.PrimaryLanguage,
        PrimaryLanguageColor = r.PrimaryLanguageColor,
        SizeBytes = r.SizeBytes,
        StarCount = starCount,
        ForkCount = forkCount,
        IsStarredByViewer = isStarredByViewer,
        ForkedFromRepoId = r.ForkedFromRepoId,
        ForkedFromSlug = r.ForkedFromRepo?.Slug,
        CreatedByUserId = r.CreatedByUserId,
        CreatedByUsername = r.CreatedByUser?.Username ?? string.Empty,
        WebhookUrl = r.WebhookUrl,
        NotifyOnPush = r.NotifyOnPush,
    };

    // ─── Create ───────────────────────────────────────────────────────────────

    public async Task<GitRepo?> CreateAsync(Guid nodeId, string name, string slug,
        string description, string defaultBranch, bool isPrivate, Guid createdByUserId)
    {
        // The format check runs before any database work, so invalid or reserved slugs return null
        // without opening a context.
        if (!IsValidSlug(slug))
        {
            _logger.LogWarning("Rejected Git repo creation: invalid slug '{Slug}'", slug);
            return null;
        }

        await using var db = await _dbFactory.CreateDbContextAsync();
        // A slug already used by any repo on any node rejects the request, since clone URLs are
        // built from the slug alone.
        if (await db.GitRepos.AnyAsync(r => r.Slug == slug))
        {
            _logger.LogWarning("Rejected Git repo creation: slug '{Slug}' already exists", slug);
            return null;
        }

        // A null, empty or whitespace branch becomes "main".
        var repo = new GitRepo
        {
            NodeId = nodeId, Name = name, Slug = slug, Description = description,
            DefaultBranch = string.IsNullOrWhiteSpace(defaultBranch) ? "main" : defaultBranch,
            IsPrivate = isPrivate, CreatedByUserId = createdByUserId,
        };
        db.GitRepos.Add(repo);
        // The creator's Admin assignment goes into the same context and the same SaveChangesAsync
        // as the repo, so both are stored together.
        db.GitRepoAssignments.Add(new GitRepoAssignment { UserId = createdByUserId, RepoId = repo.Id, AccessLevel = AccessLevel.Admin });
        await db.SaveChangesAsync();
        _logger.LogInformation("Created Git repo {Slug} on node {NodeId}", slug, nodeId);

        // Written after the save, so only persisted repos are logged.
        await _activityLog.LogAsync("Git Repo Created", "GitRepo", repo.Id, repo.Name, $"Created on node {nodeId}", createdByUserId);

        // The instruction is sent only after the record is saved. When the node has no connection,
        // the record still exists and the method still returns it.
        var connectionId = NodeHub.GetConnectionForNode(nodeId);
        if (connectionId is not null)
        {
            await _hubContext.Clients.Client(connectionId)
                .SendAsync("CreateGitRepo", repo.Id, repo.Slug, repo.DefaultBranch, repo.IsPrivate);
        }
        else
        {
            _logger.LogWarning("Node {NodeId} is offline; Git repo {Slug} will be created on next reconnect resync", nodeId, slug);
        }

        // Runs after the CreateGitRepo message, so the node receives the repo before its access
        // list. If the node is offline this returns false, and nothing here retries it.
        await PushAccessSyncAsync(repo.Id);
        return repo;
    }

    /// <summary>
    /// Registers an existing external Git repository (e.g. on Codeberg) as a
    /// GameCore repo, and instructs the node to mirror-clone it instead of
    /// creating a bare one. The source URL and optional credentials are
    /// forwarded to the node as-is.
    /// </summary>
    public async Task<GitRepo?> ImportAsync(Guid nodeId, string name, string slug,
        string description, bool isPrivate, string sourceUrl, string? sourceUsername, string? sourcePassword,
        Guid createdByUserId)
    {
        if (!IsValidSlug(slug))
        {
            _logger.LogWarning("Rejected Git repo import: invalid slug '{Slug}'", slug);
            return null;
        }
        if (!Uri.TryCreate(sourceUrl, UriKind.Absolute, out var parsed) ||
            (parsed.Scheme != Uri.UriSchemeHttp && parsed.Scheme != Uri.UriSchemeHttps))
        {
            _logger.LogWarning("Rejected Git repo import: source URL must be an absolute http/https URL");
            return null;
        }

        await using var db = await _dbFactory.CreateDbContextAsync();
        if (await db.GitRepos.AnyAsync(r => r.Slug == slug))
        {
            _logger.LogWarning("Rejected Git repo import: slug '{Slug}' already exists", slug);
            return null;
        }
        // Only the node can clone the source, and the record keeps no source to clone it later.
        var connectionId = NodeHub.GetConnectionForNode(nodeId);
        // Unlike create and fork, an offline node fails the import outright, before anything is
        // saved.
        if (connectionId is null)
        {
            _logger.LogWarning("Rejected Git repo import: node {NodeId} is offline", nodeId);
            return null;
        }

        // Until Git repo records learn the imported remote's real default branch,
        // start new imports from the same default as newly-created repositories.
        var defaultBranch = "main";

        // The source URL and credentials are not stored on the record; they exist only in the
        // ImportGitRepo message below.
        var repo = new GitRepo
        {
            NodeId = nodeId, Name = name, Slug = slug, Description = description,
            DefaultBranch = defaultBranch,
            IsPrivate = isPrivate, CreatedByUserId = createdByUserId,
        };
        db.GitRepos.Add(repo);
        db.GitRepoAssignments.Add(new GitRepoAssignment { UserId = createdByUserId, RepoId = repo.Id, AccessLevel = AccessLevel.Admin });
        await db.SaveChangesAsync();
        _logger.LogInformation("Importing Git repo {Slug} on node {NodeId} from external source", slug, nodeId);

        await _activityLog.LogAsync("Git Repo Imported", "GitRepo", repo.Id, repo.Name, $"Imported on node {nodeId}", createdByUserId);

        // Looked up again after the save and the activity log, since the connection seen earlier
        // may have dropped in between. In that case the record stays saved but no import is sent.
        connectionId = NodeHub.GetConnectionForNode(nodeId);
        if (connectionId is not null)
        {
            await _hubContext.Clients.Client(connectionId)
                .SendAsync("ImportGitRepo", repo.Id, repo.Slug, sourceUrl, sourceUsername, sourcePassword);
        }
        else
        {
            _logger.LogWarning("Node {NodeId} is offline; Git repo {Slug} could not be imported - the node was not reachable to perform the clone", nodeId, slug);
        }

        await PushAccessSyncAsync(repo.Id);
        return repo;
    }

    public async Task<GitRepo?> ForkAsync(Guid sourceRepoId, Guid requestingUserId, string newName, string? newSlug)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // FindAsync does not load Node, which isn't needed because only the source's own columns
        // are copied.
        var source = await db.GitRepos.FindAsync(sourceRepoId);
        if (source is null) return null;

        // With no slug given, one is derived from the new name, so "My Game!" becomes "my-game". A
        // derived slug then goes through the same validation as a supplied one.
        var slug = string.IsNullOrWhiteSpace(newSlug) ? DeriveSlug(newName) : newSlug;
        if (!IsValidSlug(slug))
        {
            _logger.LogWarning("Rejected Git repo fork: invalid slug '{Slug}'", slug);
            return null;
        }
        if (await db.GitRepos.AnyAsync(r => r.Slug == slug))
        {
            _logger.LogWarning("Rejected Git repo fork: slug '{Slug}' already exists", slug);
            return null;
        }

        // The fork stays on the source's node and copies its description, default branch and
        // privacy. Only the name, slug, creator and ForkedFromRepoId differ.
        var fork = new GitRepo
        {
            NodeId = source.NodeId, Name = newName, Slug = slug, Description = source.Description,
            DefaultBranch = source.DefaultBranch, IsPrivate = source.IsPrivate,
            CreatedByUserId = requestingUserId, ForkedFromRepoId = source.Id,
        };
        db.GitRepos.Add(fork);
        db.GitRepoAssignments.Add(new GitRepoAssignment { UserId = requestingUserId, RepoId = fork.Id, AccessLevel = AccessLevel.Admin });
        await db.SaveChangesAsync();
        _logger.LogInformation("Forked Git repo {SourceSlug} -> {NewSlug}", source.Slug, slug);

        await _activityLog.LogAsync("Git Repo Forked", "GitRepo", fork.Id, fork.Name, $"Forked from {source.Slug}", requestingUserId);

        // The source's node is also the fork's node, so the node copies from a repo it already
        // holds.
        var connectionId = NodeHub.GetConnectionForNode(source.NodeId);
        if (connectionId is not null)
        {
            // The node clones the source bare repo (already on that node's disk)
            // into the new fork slug.
            await _hubContext.Clients.Client(connectionId)
                .SendAsync("ForkGitRepo", fork.Id, fork.Slug, source.Slug, fork.DefaultBranch, fork.IsPrivate);
        }
        else
        {
            _logger.LogWarning("Node {NodeId} is offline; fork {Slug} will be created on next reconnect resync", source.NodeId, slug);
        }

        await PushAccessSyncAsync(fork.Id);
        return fork;
    }

    /// <summary>
    /// Lowercases and trims the name, replaces each run of characters outside a-z, 0-9 and hyphen
    /// with one hyphen, then strips hyphens at both ends. "  Hello World  " gives "hello-world",
    /// and "C#" gives "c". It never produces underscores, and a short result such as "c" still
    /// fails IsValidSlug.
    /// </summary>
    private static string DeriveSlug(string name) => Regex.Replace(name.ToLowerInvariant().Trim(), @"[^a-z0-9-]+", "-").Trim('-');

    /// <summary>Toggles whether the given user has starred a repo. Returns true if now starred.</summary>
    public async Task<bool> ToggleStarAsync(Guid repoId, Guid userId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // The composite key is passed as (userId, repoId). A second call for the same pair removes
        // the star the first call added.
        var existing = await db.GitRepoStars.FindAsync(userId, repoId);
        if (existing is not null)
        {
            db.GitRepoStars.Remove(existing);
            await db.SaveChangesAsync();
            return false;
        }

        db.GitRepoStars.Add(new GitRepoStar { UserId = userId, RepoId = repoId });
        await db.SaveChangesAsync();
        return true;
    }

    // ─── Update / Delete ──────────────────────────────────────────────────────

    public async Task<bool> UpdateAsync(Guid id, string name, string description, bool isPrivate)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var repo = await db.GitRepos.FindAsync(id);
        if (repo is null) return false;

        // Captured before IsPrivate is overwritten below.
        var privacyChanged = repo.IsPrivate != isPrivate;
        repo.Name = name;
        repo.Description = description;
        repo.IsPrivate = isPrivate;
        await db.SaveChangesAsync();
        _logger.LogInformation("Updated Git repo {RepoId}", id);

        await _activityLog.LogAsync("Git Repo Updated", "GitRepo", id, repo.Name);

        // Of these fields only privacy is part of the access payload, so a change to the name or
        // description alone sends nothing to the node.
        if (privacyChanged)
        {
            await PushAccessSyncAsync(id);
        }
        return true;
    }

    public async Task<bool> UpdateWebhookAsync(Guid id, string webhookUrl, bool? notifyOnPush)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var repo = await db.GitRepos.FindAsync(id);
        if (repo is null) return false;

        // Both values are stored as given, including a null notifyOnPush. Unlike the other
        // updates, this writes no activity entry and sends nothing to the node.
        repo.WebhookUrl = webhookUrl;
        repo.NotifyOnPush = notifyOnPush;
        await db.SaveChangesAsync();
        _logger.LogInformation("Updated webhook settings for Git repo {RepoId}", id);
        return true;
    }

    public async Task<bool> DeleteAsync(Guid id)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var repo = await db.GitRepos.FindAsync(id);
        if (repo is null) return false;

        // Copied before Remove because the activity log and the node message below still need them
        // after the entity is deleted.
        var name = repo.Name;
        var slug = repo.Slug;
        var nodeId = repo.NodeId;
        db.GitRepos.Remove(repo);
        await db.SaveChangesAsync();
        _logger.LogInformation("Deleted Git repo {RepoId}", id);

        await _activityLog.LogAsync("Git Repo Deleted", "GitRepo", id, name);

        // If the node has no connection, no delete instruction is sent and nothing here records
        // that one is pending.
        var connectionId = NodeHub.GetConnectionForNode(nodeId);
        if (connectionId is not null)
        {
            await _hubContext.Clients.Client(connectionId).SendAsync("DeleteGitRepo", id, slug);
        }
        return true;
    }

    // ─── Source Browser ────────────────────────────────────────────────────────

    /// <summary>
    /// Resolves the API URL and API key for a repo's owning node and returns
    /// an HttpClient (10-second timeout) for calling the node's git-internal
    /// endpoints directly. Returns a null client if the repo or its node's
    /// API URL is unknown.
    /// </summary>
    private async Task<(HttpClient? Client, string BaseUrl, string Slug)> BeginNodeRequestAsync(Guid repoId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var repo = await db.GitRepos.Include(r => r.Node).FirstOrDefaultAsync(r => r.Id == repoId);
        // The null-conditionals cover a missing repo, a missing node and a node with no API URL.
        // In each case the caller gets a null client with an empty base URL and slug.
        if (repo?.Node?.ApiUrl is null) return (null, string.Empty, string.Empty);

        // A new client is created per call and disposed by the caller. The node's API key is sent
        // on every request as X-Api-Key.
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        client.DefaultRequestHeaders.Add("X-Api-Key", repo.Node.ApiKey);
        return (client, repo.Node.ApiUrl.TrimEnd('/'), repo.Slug);
    }

    public async Task<List<GitTreeEntryDto>?> GetTreeAsync(Guid repoId, string gitRef, string path)
    {
        // Returns null when the node URL is unknown. A non-success status, a timeout or any other
        // exception also gives null, so callers can't tell these cases apart.
        var (client, baseUrl, slug) = await BeginNodeRequestAsync(repoId);
        if (client is null) return null;
        try
        {
            using (client)
            {
                // Ref and path are escaped as data values, so the path "src/a b.cs" is sent as
                // "src%2Fa%20b.cs".
                var url = $"{baseUrl}/api/git-internal/{slug}/tree?ref={Uri.EscapeDataString(gitRef)}&path={Uri.EscapeDataString(path)}";
                var response = await client.GetAsync(url);
                if (!response.IsSuccessStatusCode) return null;
                return await response.Content.ReadFromJsonAsync<List<GitTreeEntryDto>>();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get file tree for repo {RepoId}", repoId);
            return null;
        }
    }

    public async Task<List<GitCommitDto>?> GetLogAsync(Guid repoId, string gitRef, int limit = 50)
    {
        var (client, baseUrl, slug) = await BeginNodeRequestAsync(repoId);
        if (client is null) return null;
        try
        {
            using (client)
            {
                // limit is inserted as given; GetContributorsAsync passes 200.
                var url = $"{baseUrl}/api/git-internal/{slug}/log?ref={Uri.EscapeDataString(gitRef)}&limit={limit}";
                var response = await client.GetAsync(url);
                if (!response.IsSuccessStatusCode) return null;
                return await response.Content.ReadFromJsonAsync<List<GitCommitDto>>();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get commit log for repo {RepoId}", repoId);
            return null;
        }
    }

    public async Task<List<GitBranchDto>?> GetBranchesAsync(Guid repoId)
    {
        var (client, baseUrl, slug) = await BeginNodeRequestAsync(repoId);
        if (client is null) return null;
        try
        {
            using (client)
            {
                // Takes no ref; branches are listed for the whole repo.
                var response = await client.GetAsync($"{baseUrl}/api/git-internal/{slug}/branches");
                if (!response.IsSuccessStatusCode) return null;
                return await response.Content.ReadFromJsonAsync<List<GitBranchDto>>();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get branches for repo {RepoId}", repoId);
            return null;
        }
    }

    public async Task<string?> GetReadmeAsync(Guid repoId, string gitRef)
    {
        var (client, baseUrl, slug) = await BeginNodeRequestAsync(repoId);
        if (client is null) return null;
        try
        {
            using (client)
            {
                var response = await client.GetAsync($"{baseUrl}/api/git-internal/{slug}/readme?ref={Uri.EscapeDataString(gitRef)}");
                if (!response.IsSuccessStatusCode) return null;
                // The README is returned as the raw response text, without JSON parsing.
                return await response.Content.ReadAsStringAsync();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get README for repo {RepoId}", repoId);
            return null;
        }
    }

    /// <summary>
    /// Shape of the node's JSON reply to a file read. It is unpacked into a tuple below, so the
    /// record stays private to this class.
    /// </summary>
    private record FileContentResponse(string Content, bool IsBinary);

    public async Task<(string Content, bool IsBinary)?> GetFileContentAsync(Guid repoId, string gitRef, string path)
    {
        var (client, baseUrl, slug) = await BeginNodeRequestAsync(repoId);
        if (client is null) return null;
        try
        {
            using (client)
            {
                var url = $"{baseUrl}/api/git-internal/{slug}/file?ref={Uri.EscapeDataString(gitRef)}&path={Uri.EscapeDataString(path)}";
                var response = await client.GetAsync(url);
                if (!response.IsSuccessStatusCode) return null;
                var content = await response.Content.ReadFromJsonAsync<FileContentResponse>();
                // A JSON null body yields null rather than a tuple.
                return content is null ? null : (content.Content, content.IsBinary);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get file content for repo {RepoId}:{Path}", repoId, path);
            return null;
        }
    }

    /// <summary>
    /// Streams a file's raw bytes from the node - unlike GetFileContentAsync
    /// (which JSON-wraps and expects text), this hands back the untouched
    /// content stream and MIME type so binary files download byte-for-byte
    /// intact without being buffered in full into memory first. The caller
    /// owns disposing the returned stream.
    /// </summary>
    public async Task<(Stream Content, string MimeType)?> DownloadFileAsync(Guid repoId, string gitRef, string path)
    {
        // Only an unknown repo or node returns null early. Unlike the other browser calls there is
        // no catch here, so network errors and timeouts reach the caller as exceptions.
        var (client, baseUrl, slug) = await BeginNodeRequestAsync(repoId);
        if (client is null) return null;
        // The client is released on return, or when the request throws; the response stream it
        // handed out stays readable, and disposing that stream releases the response.
        using var requestClient = client;

        var url = $"{baseUrl}/api/git-internal/{slug}/raw?ref={Uri.EscapeDataString(gitRef)}&path={Uri.EscapeDataString(path)}";
        // ResponseHeadersRead makes the call return once the headers arrive, which lets the body
        // be streamed instead of read into memory.
        var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        if (!response.IsSuccessStatusCode)
        {
            // On failure the response is disposed here, because no stream is handed out that would
            // release it.
            response.Dispose();
            return null;
        }
        var stream = await response.Content.ReadAsStreamAsync();
        // The MIME type is always application/octet-stream, whatever the file is.
        return (stream, "application/octet-stream");
    }

    /// <summary>
    /// Commits an inline file edit to a branch on the repo's node.
    /// Authorization (ReadWrite/Admin) is checked here on the control plane;
    /// the browser never talks to nodes directly.
    /// </summary>
    public async Task<bool> CommitFileAsync(Guid repoId, Guid userId, string branch, string path, string content, string message)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var assignment = await db.GitRepoAssignments.FindAsync(userId, repoId);
        // Relies on the ordering of AccessLevel: anything below ReadWrite is refused, so ReadWrite
        // and Admin pass. A missing assignment is also refused, before any node call is made.
        if (assignment is null || assignment.AccessLevel < AccessLevel.ReadWrite) return false;

        // May be null, in which case the commit uses "GameCore" as the author name.
        var user = await db.Users.FindAsync(userId);
        var (client, baseUrl, slug) = await BeginNodeRequestAsync(repoId);
        if (client is null) return false;

        try
        {
            using (client)
            {
                var payload = new { branch, path, content, authorName = user?.Username ?? "GameCore", message };
                var response = await client.PostAsJsonAsync($"{baseUrl}/api/git-internal/{slug}/file", payload);
                if (response.IsSuccessStatusCode)
                {
                    // Logged only when the node accepts the commit.
                    await _activityLog.LogAsync("Git File Edited", "GitRepo", repoId, path, $"Branch: {branch}", userId);
                }
                // False covers refused access, an unknown node, a rejected commit and any
                // exception alike.
                return response.IsSuccessStatusCode;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to commit file edit for repo {RepoId}:{Path}", repoId, path);
            return false;
        }
    }

    /// <summary>
    /// Derives a repo's contributor breakdown by aggregating its recent commit
    /// log (up to 200 commits) by author, sorted descending by commit count.
    /// </summary>
    public async Task<List<(string Author, int Commits)>> GetContributorsAsync(Guid repoId, string gitRef)
    {
        // Contributors reflect at most the 200 commits the node returns for gitRef. A failed log
        // fetch gives an empty list rather than null.
        var log = await GetLogAsync(repoId, gitRef, limit: 200);
        if (log is null) return [];

        // Authors are grouped by exact string, so a log of A, B, A gives [(A, 2), (B, 1)]. Ties
        // keep the order in which each author first appears, since GroupBy and OrderByDescending
        // both preserve order.
        return log
            .GroupBy(c => c.Author)
            .Select(g => (Author: g.Key, Commits: g.Count()))
            .OrderByDescending(x => x.Commits)
            .ToList();
    }

    // ─── Assignments ──────────────────────────────────────────────────────────

    public async Task<List<GitRepoAssignmentDto>> GetAssignmentsAsync(Guid repoId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Projected inside the query, so only these fields are read and Username comes through the
        // User navigation.
        return await db.GitRepoAssignments.Where(a => a.RepoId == repoId).Include(a => a.User)
            .Select(a => new GitRepoAssignmentDto { UserId = a.UserId, Username = a.User.Username, RepoId = a.RepoId, AccessLevel = a.AccessLevel, AssignedAt = a.AssignedAt })
            .ToListAsync();
    }

    public async Task<bool> AssignUserAsync(Guid repoId, Guid userId, AccessLevel level)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var existing = await db.GitRepoAssignments.FindAsync(userId, repoId);
        // Upsert: an existing pair only has its level changed, so this method never adds a second
        // assignment for the same user and repo.
        if (existing is not null) existing.AccessLevel = level;
        else db.GitRepoAssignments.Add(new GitRepoAssignment { UserId = userId, RepoId = repoId, AccessLevel = level });
        await db.SaveChangesAsync();
        // The method returns true once saved, whether or not the node sync below reaches the node.
        await _activityLog.LogAsync("Git Repo Access Granted", "GitRepo", repoId, null, $"User {userId}: {level}");
        await PushAccessSyncAsync(repoId);
        return true;
    }

    public async Task<bool> UnassignUserAsync(Guid repoId, Guid userId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var a = await db.GitRepoAssignments.FindAsync(userId, repoId);
        // False only when the pair had no assignment.
        if (a is null) return false;
        db.GitRepoAssignments.Remove(a);
        await db.SaveChangesAsync();
        await _activityLog.LogAsync("Git Repo Access Revoked", "GitRepo", repoId, null, $"User {userId}");
        await PushAccessSyncAsync(repoId);
        return true;
    }

    // ─── Access Sync ──────────────────────────────────────────────────────────

    /// <summary>
    /// Builds the full token+assignment payload for one repo and pushes it to
    /// the owning node (SyncGitAccess). Returns false if the repo is unknown
    /// or its node is offline.
    /// </summary>
    public async Task<bool> PushAccessSyncAsync(Guid repoId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var repo = await db.GitRepos.FindAsync(repoId);
        if (repo is null) return false;

        // With no connection nothing is sent and false is returned; the database is not touched
        // beyond the lookup.
        var connectionId = NodeHub.GetConnectionForNode(repo.NodeId);
        if (connectionId is null) return false;

        // The payload is built from the current database state, so each push carries every
        // assignment and live token at that moment, not just the change that triggered it.
        var sync = await BuildAccessSyncAsync(db, repo);
        await _hubContext.Clients.Client(connectionId).SendAsync("SyncGitAccess", sync);
        return true;
    }

    /// <summary>Full re-sync of every repo on a node.</summary>
    public async Task PushFullResyncAsync(Guid nodeId)
    {
        var connectionId = NodeHub.GetConnectionForNode(nodeId);
        // Checked first, so an offline node costs no database query.
        if (connectionId is null) return;

        await using var db = await _dbFactory.CreateDbContextAsync();
        var repos = await db.GitRepos.Where(r => r.NodeId == nodeId).ToListAsync();
        // A node with no repos receives no message at all.
        if (repos.Count == 0) return;

        var sync = new GitFullSyncDto();
        // Repos are processed one after another because they share one DbContext, which does not
        // allow concurrent queries.
        foreach (var repo in repos)
        {
            sync.Repos.Add(new GitRepoRecordDto { RepoId = repo.Id, Slug = repo.Slug, DefaultBranch = repo.DefaultBranch, IsPrivate = repo.IsPrivate });
            sync.AccessByRepo.Add(await BuildAccessSyncAsync(db, repo));
        }
        await _hubContext.Clients.Client(connectionId).SendAsync("SyncAllGitAccess", sync);
    }

    private static async Task<GitAccessSyncDto> BuildAccessSyncAsync(AppDbContext db, GitRepo repo)
    {
        // Include(User) is needed because every entry carries the assignment's username.
        var assignments = await db.GitRepoAssignments.Where(a => a.RepoId == repo.Id).Include(a => a.User).ToListAsync();
        var sync = new GitAccessSyncDto
        {
            RepoId = repo.Id,
            RepoSlug = repo.Slug,
            DefaultBranch = repo.DefaultBranch,
            IsPrivate = repo.IsPrivate,
        };
        foreach (var assignment in assignments)
        {
            // A token counts when it is not revoked and either has no expiry or expires after the
            // current UTC time. The query runs once per assignment.
            var tokens = await db.GitAccessTokens
                .Where(t => t.UserId == assignment.UserId && !t.IsRevoked && (t.ExpiresAt == null || t.ExpiresAt > DateTime.UtcNow))
                .ToListAsync();
            // One entry is added per token. A user with two live tokens gives two entries, and an
            // assigned user with no live tokens does not appear in the payload at all.
            foreach (var token in tokens)
            {
                sync.Entries.Add(new GitAccessEntryDto
                {
                    TokenHash = token.TokenHash,
                    Username = assignment.User.Username,
                    AccessLevel = assignment.AccessLevel,
                });
            }
        }
        return sync;
    }
}
