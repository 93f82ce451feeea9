using GameCore.Shared.Enums;

namespace GameCore.Master.Models;

public class Bucket
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid NodeId { get; set; }
    public Node Node { get; set; } = null!;
    public string Name { get; set; } = string.Empty;
    public string Slug { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public bool IsPublic { get; set; }
    public long? QuotaBytes { get; set; }
    public long UsedBytes { get; set; }
}

public class BucketAssignment
{
    public Guid UserId { get; set; }
    public Guid BucketId { get; set; }
    public User User { get; set; } = null!;
    public Bucket Bucket { get; set; } = null!;
    public AccessLevel AccessLevel { get; set; }
    public DateTime AssignedAt { get; set; } = DateTime.UtcNow;
}

public class BucketAccessKey
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid UserId { get; set; }
    public User User { get; set; } = null!;
    public string AccessKeyId { get; set; } = string.Empty;
    /// <summary>Secret protected with the "GameCore.Master.BucketSecrets" purpose.</summary>
    public string SecretAccessKeyProtected { get; set; } = string.Empty;
    public string? Label { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? LastUsedAt { get; set; }
    public bool IsActive { get; set; } = true;
}
