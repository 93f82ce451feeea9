/*
 * Plain data shapes for git hosting, with no behaviour of their own. The repo, tree, commit,
 * branch, token and assignment shapes describe what users see. GitAccessEntryDto, GitAccessSyncDto
 * and GitRepoRecordDto nest into GitFullSyncDto so a node can be given its repos and who may reach
 * them. The sync shapes carry token hashes, not tokens.
 */
using System.Collections.Generic;
using GameCore.Shared.Enums;

namespace GameCore.Shared.DTOs;

/// <summary>
/// One repo as shown to a user. Each referenced id (node, creator, fork source) has a readable name
/// or slug beside it.
/// </summary>
public class GitRepoDto
{
    public Guid Id { get; set; }
    public Guid NodeId { get; set; }
    public string NodeName { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Slug { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string DefaultBranch { get; set; } = string.Empty;
    public bool IsPrivate { get; set; }
    public DateTime CreatedAt { get; set; }
    public string CloneUrlHttp { get; set; } = string.Empty;
    public string? PrimaryLanguage { get; set; }
    public string? PrimaryLanguageColor { get; set; }
    public long SizeBytes { get; set; }
    public int StarCount { get; set; }
    public int ForkCount { get; set; }
    public bool IsStarredByViewer { get; set; }
    public Guid? ForkedFromRepoId { get; set; }
    public string? ForkedFromSlug { get; set; }
    public Guid CreatedByUserId { get; set; }
    public string CreatedByUsername { get; set; } = string.Empty;
    /// <summary>
    /// A repo's own webhook. In the push test, a repo with this set posts its push notice here
    /// rather than to the global Discord URL.
    /// </summary>
    public string? WebhookUrl { get; set; }
    /// <summary>Null means not set.</summary>
    public bool? NotifyOnPush { get; set; }
}

/// <summary>One entry of a tree listing; Type is git's object type ("tree" for folders, "blob" for files).</summary>
public class GitTreeEntryDto
{
    public string Name { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public long Size { get; set; }
}

public class GitCommitDto
{
    public string Hash { get; set; } = string.Empty;
    public string Author { get; set; } = string.Empty;
    public DateTime Date { get; set; }
    public string Message { get; set; } = string.Empty;
}

public class GitBranchDto
{
    public string Name { get; set; } = string.Empty;
    public string CommitHash { get; set; } = string.Empty;
}

public class GitAccessTokenDto
{
    public Guid Id { get; set; }
    public Guid UserId { get; set; }
    public string Username { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public DateTime? LastUsedAt { get; set; }
    /// <summary>Null means the token never expires.</summary>
    public DateTime? ExpiresAt { get; set; }
    public bool IsRevoked { get; set; }
}

public class GitRepoAssignmentDto
{
    public Guid UserId { get; set; }
    public string Username { get; set; } = string.Empty;
    public Guid RepoId { get; set; }
    /// <summary>
    /// The level this user was given on the repo, such as AccessLevel.ReadWrite.
    /// </summary>
    public AccessLevel AccessLevel { get; set; }
    public DateTime AssignedAt { get; set; }
}

/// <summary>One token hash and the level its user holds on the repo.</summary>
public class GitAccessEntryDto
{
    /// <summary>
    /// The only token material the node receives. The tests read this same hash back from the
    /// RevokeGitAccessToken message.
    /// </summary>
    public string TokenHash { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public AccessLevel AccessLevel { get; set; }
}

/// <summary>The whole access list of one repo; replaces what the node held for it.</summary>
public class GitAccessSyncDto
{
    public Guid RepoId { get; set; }
    public string RepoSlug { get; set; } = string.Empty;
    public string DefaultBranch { get; set; } = string.Empty;
    public bool IsPrivate { get; set; }
    /// <summary>
    /// Starts as an empty list rather than null, so a repo with no entries still has a list to
    /// walk.
    /// </summary>
    public List<GitAccessEntryDto> Entries { get; set; } = [];
}

/// <summary>
/// Just what a node needs to host a repo: id, slug, default branch and visibility, without display
/// data.
/// </summary>
public class GitRepoRecordDto
{
    public Guid RepoId { get; set; }
    public string Slug { get; set; } = string.Empty;
    public string DefaultBranch { get; set; } = string.Empty;
    public bool IsPrivate { get; set; }
}

/// <summary>Every repo of a node with its access list, sent on (re)connect.</summary>
public class GitFullSyncDto
{
    public List<GitRepoRecordDto> Repos { get; set; } = [];
    /// <summary>
    /// Kept apart from Repos. Each element names its repo through its own RepoId and RepoSlug.
    /// </summary>
    public List<GitAccessSyncDto> AccessByRepo { get; set; } = [];
}
