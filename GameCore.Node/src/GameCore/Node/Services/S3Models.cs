/*
 * Two positional records hold stored-object details: one object's full metadata, and a lighter
 * per-object listing entry.
 */
namespace GameCore.Node.Services;

public record ObjectMetadata(
    string ContentType,
    Dictionary<string, string> UserMetadata,
    string ETag,
    long Size,
    DateTime LastModified);

public record S3ObjectEntry(
    string Key,
    long Size,
    DateTime LastModified,
    string ETag);
