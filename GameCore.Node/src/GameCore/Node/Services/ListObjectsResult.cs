/*
 * Carries a listing of object entries and common prefixes, with a truncation flag and an optional
 * continuation token; both lists start empty.
 */
namespace GameCore.Node.Services;

/// <summary>
/// 列举对象结果
/// </summary>
public class ListObjectsResult
{
    public List<S3ObjectEntry> Contents { get; set; } = [];
    public List<string> CommonPrefixes { get; set; } = [];
    public bool IsTruncated { get; set; }
    public string? NextContinuationToken { get; set; }
}
