using System.Collections.Generic;
using GameCore.Shared.Enums;

namespace GameCore.Shared.DTOs;

public class BucketDto
{
    public Guid Id { get; set; }
    public Guid NodeId { get; set; }
    public string NodeName { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Slug { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public bool IsPublic { get; set; }
    /// <summary>Null means no quota.</summary>
    public long? QuotaBytes { get; set; }
    public long UsedBytes { get; set; }
}

public class BucketAssignmentDto
{
    public Guid UserId { get; set; }
    public string Username { get; set; } = string.Empty;
    public Guid BucketId { get; set; }
    public AccessLevel AccessLevel { get; set; }
    public DateTime AssignedAt { get; set; }
}

/// <summary>
/// A user's S3 access key as the Access Keys page lists it; the secret is never part of it.
/// </summary>
public class BucketAccessKeyDto
{
    public Guid Id { get; set; }
    public string AccessKeyId { get; set; } = string.Empty;
    public string? Label { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? LastUsedAt { get; set; }
    public bool IsActive { get; set; }
}

/// <summary>One bucket grant, matched by slug on the node.</summary>
public class BucketPermissionDto
{
    public string BucketSlug { get; set; } = string.Empty;
    public AccessLevel AccessLevel { get; set; }
}

/// <summary>
/// One access key with its plain secret and the user's grants on the receiving node.
/// </summary>
public class BucketAccessEntryDto
{
    public string AccessKeyId { get; set; } = string.Empty;
    public string SecretAccessKey { get; set; } = string.Empty;
    public Guid UserId { get; set; }
    public string Username { get; set; } = string.Empty;
    public List<BucketPermissionDto> Permissions { get; set; } = [];
}

/// <summary>A bucket's metadata as the node keeps it.</summary>
public class BucketRecordDto
{
    public Guid BucketId { get; set; }
    public string Slug { get; set; } = string.Empty;
    public bool IsPublic { get; set; }
    public long? QuotaBytes { get; set; }
}

/// <summary>Everything a node needs about its buckets, sent on (re)connect.</summary>
public class BucketFullSyncDto
{
    public List<BucketRecordDto> Buckets { get; set; } = [];
    public List<BucketAccessEntryDto> Credentials { get; set; } = [];
}
