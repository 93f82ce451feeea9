/// <summary>
/// Immutable value-equal payloads for bucket creation and update; QuotaBytes defaults to null.
/// </summary>
public record CreateBucketRequest(Guid NodeId, string Name, string Slug, bool IsPublic, long? QuotaBytes = null);
/// <summary>
/// Unlike creation, the update payload carries neither NodeId nor Slug.
/// </summary>
public record UpdateBucketRequest(string Name, bool IsPublic, long? QuotaBytes = null);
