using Microsoft.AspNetCore.DataProtection;

namespace GameCore.Master.Services;

/// <summary>
/// Thin wrapper around a data protector, scoped to node-credential secrets.
/// Encrypting at rest handles both "secret in transit" (callers decrypt before pushing over
/// SignalR) and "DB file stolen" (ciphertext is useless without the master host's keys).
/// </summary>
public class CredentialProtectionService
{
    private readonly IDataProtector _protector;
    private readonly ILogger<CredentialProtectionService> _logger;
    /// <summary>
    /// Its own purpose string, so these ciphertexts and bucket secrets cannot decrypt one another;
    /// changing the string makes stored values unreadable.
    /// </summary>
    private const string Purpose = "GameCore.Master.NodeCredentials.v1";

    public CredentialProtectionService(IDataProtectionProvider provider, ILogger<CredentialProtectionService> logger)
    {
        _protector = provider.CreateProtector(Purpose);
        _logger = logger;
    }

    /// <summary>Encrypt a plaintext secret for storage. Null/empty stays null.</summary>
    public string? Protect(string? plaintext)
    {
        // An empty string is stored as null, so it does not round-trip as an empty string.
        if (string.IsNullOrEmpty(plaintext)) return null;
        return _protector.Protect(plaintext);
    }

    /// <summary>
    /// Decrypt a stored secret. Returns null on blank input *or* on decryption failure —
    /// callers handle null as "no secret available" and simply don't push the credential.
    /// </summary>
    public string? Unprotect(string? ciphertext)
    {
        if (string.IsNullOrEmpty(ciphertext)) return null;
        try
        {
            // Any failure is turned into null, so callers cannot tell a stored blank from a value
            // that failed to decrypt.
            return _protector.Unprotect(ciphertext);
        }
        catch (Exception ex)
        {
            // Only the message is logged, not the exception or the ciphertext.
            _logger.LogWarning("Failed to decrypt credential — key may have changed or value is unencrypted legacy data: {Error}", ex.Message);
            return null;
        }
    }
}
