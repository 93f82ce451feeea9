using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace GameCore.Master.Services;

/// <summary>
/// Single-use tokens that link a GameCore user to a Discord account ("/link TOKEN" within 15
/// minutes). Kept in memory only.
/// </summary>
public class DiscordLinkService
{
    private static readonly TimeSpan TokenLifetime = TimeSpan.FromMinutes(15);
    private readonly ConcurrentDictionary<string, (Guid UserId, DateTime ExpiresAt)> _tokens = new();

    public string GenerateLinkToken(Guid userId)
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(4));
        _tokens[token] = (userId, DateTime.UtcNow + TokenLifetime);
        return token;
    }

    /// <summary>
    /// Consumes the token (single use) and returns its user, or null when it is unknown or expired.
    /// </summary>
    public Guid? RedeemLinkToken(string token)
    {
        if (!_tokens.TryRemove(token, out var entry) || entry.ExpiresAt < DateTime.UtcNow) return null;
        return entry.UserId;
    }
}
