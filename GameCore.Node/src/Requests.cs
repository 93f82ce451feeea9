/// <summary>
/// Body of POST /api/files/write; Path is relative to the node's Servers folder.
/// </summary>
public record FileWriteRequest(string Path, string Content);

/// <summary>
/// Body of POST /api/git-internal/{slug}/file, as the Master posts it.
/// </summary>
public record GitFileCommitRequest(string Branch, string Path, string Content, string AuthorName, string Message);
