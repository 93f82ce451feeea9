using GameCore.Shared.Enums;

namespace GameCore.Master.Models;

public class GitRepo
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid NodeId { get; set; }
    public Node Node { get; set; } = null!;
    public string Name { get; set; } = string.Empty;
    public string Slug { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string DefaultBranch { get; set; } = "main";
    public bool IsPrivate { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public string? PrimaryLanguage { get; set; }
    public string? PrimaryLanguageColor { get; set; }
    public long SizeBytes { get; set; }
    public Guid? ForkedFromRepoId { get; set; }
    public GitRepo? ForkedFromRepo { get; set; }
    public Guid CreatedByUserId { get; set; }
    public User? CreatedByUser { get; set; }
    public string? WebhookUrl { get; set; }
    public bool? NotifyOnPush { get; set; }
}

public class GitRepoAssignment
{
    public Guid UserId { get; set; }
    public Guid RepoId { get; set; }
    public User User { get; set; } = null!;
    public GitRepo Repo { get; set; } = null!;
    public AccessLevel AccessLevel { get; set; }
    public DateTime AssignedAt { get; set; } = DateTime.UtcNow;
}

public class GitRepoStar
{
    public Guid UserId { get; set; }
    public Guid RepoId { get; set; }
    public GitRepo Repo { get; set; } = null!;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}

public class GitAccessToken
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid UserId { get; set; }
    public User User { get; set; } = null!;
    public string Name { get; set; } = string.Empty;
    /// <summary>SHA-256 of the raw token, lowercase hex.</summary>
    public string TokenHash { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? LastUsedAt { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public bool IsRevoked { get; set; }
}
