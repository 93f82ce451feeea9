namespace GameCore.Master.Services;

/// <summary>One object of a bucket listing (BucketBrowseService builds it, BucketDetail shows it).</summary>
public record BucketObjectEntry(string Key, long Size, DateTime LastModified);
