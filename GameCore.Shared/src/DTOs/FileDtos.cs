using System.Collections.Generic;

namespace GameCore.Shared.DTOs;

/// <summary>
/// One folder's listing under the node's Servers root. Paths are relative and use forward
/// slashes; ParentPath is null at the root.
/// </summary>
public class DirectoryListingDto
{
    public string CurrentPath { get; set; } = string.Empty;
    public string? ParentPath { get; set; }
    public List<FileEntryDto> Entries { get; set; } = [];
}

public class FileEntryDto
{
    public string Name { get; set; } = string.Empty;
    /// <summary>Relative to the Servers root, with forward slashes.</summary>
    public string Path { get; set; } = string.Empty;
    public bool IsDirectory { get; set; }
    /// <summary>Zero for folders.</summary>
    public long SizeBytes { get; set; }
    public DateTime ModifiedAt { get; set; }
    /// <summary>Without the leading dot; empty for folders and files without one.</summary>
    public string Extension { get; set; } = string.Empty;
}
