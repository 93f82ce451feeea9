/*
 * Carries the result of a license check: a validity flag, a message, an optional expiry, and node
 * and game-server limits.
 */
namespace GameCore.Shared.DTOs;

public class LicenseVerificationResponse
{
    public bool IsValid { get; set; }
    public string Message { get; set; } = string.Empty;
    public DateTime? Expiry { get; set; }
    public int? NodeLimit { get; set; }
    public int? GameServerLimit { get; set; }
}
