/// <summary>
/// Immutable value-equal payload pairing a user id with a label for key creation.
/// </summary>
public record CreateKeyRequest(Guid UserId, string Label);
