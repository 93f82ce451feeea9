/// <summary>
/// Immutable value-equal payload naming a token for a user; ExpiresAt may be null.
/// </summary>
public record CreateTokenRequest(Guid UserId, string Name, DateTime? ExpiresAt);
