/*
 * Posts the configured Master licence key to the licence server once when the host starts, and
 * exposes the outcome as IsValid, Message and NodeLimit. These keep their not-verified defaults
 * until that call finishes.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using GameCore.Shared.DTOs;
using GameCore.Shared.Enums;

namespace GameCore.Master.Services;

/// <summary>
/// Verifies License:Key (type Master) against License:ServerUrl at start-up. Until a licence is
/// verified valid the node limit is 0; a valid licence's null or -1 limit means unlimited.
/// </summary>
public class LicensingService : BackgroundService
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IConfiguration _config;
    private readonly ILogger<LicensingService> _logger;

    public LicensingService(IHttpClientFactory httpClientFactory, IConfiguration config, ILogger<LicensingService> logger)
    {
        _httpClientFactory = httpClientFactory;
        _config = config;
        _logger = logger;
    }

    public bool IsValid { get; private set; }
    public string Message { get; private set; } = "Licence not verified yet";
    public int? NodeLimit { get; private set; } = 0;

    /// <summary>
    /// Runs a single check at start-up with no retry; VerifyAsync can be called again to re-check.
    /// </summary>
    protected override Task ExecuteAsync(CancellationToken stoppingToken) => VerifyAsync(stoppingToken);

    public async Task VerifyAsync(CancellationToken cancellationToken = default)
    {
        LicenseVerificationResponse? result = null;
        try
        {
            var client = _httpClientFactory.CreateClient();
            var body = JsonSerializer.Serialize(new { Key = _config["License:Key"] ?? "", LicenseType = LicenseType.Master });
            var response = await client.PostAsync(_config["License:ServerUrl"],
                new StringContent(body, Encoding.UTF8, "application/json"), cancellationToken);
            result = await response.Content.ReadFromJsonAsync<LicenseVerificationResponse>(cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Licence verification failed");
        }

        IsValid = result?.IsValid == true;
        Message = result?.Message ?? "Licence server unreachable";
        // A valid reply keeps its NodeLimit as sent, so null stays null and means unlimited. An
        // invalid reply or a failed call sets 0, which makes NodeService reject every new node.
        NodeLimit = IsValid ? result!.NodeLimit : 0;
        if (IsValid) _logger.LogInformation("Licence valid, node limit {NodeLimit}", NodeLimit?.ToString() ?? "unlimited");
        else _logger.LogWarning("Licence not valid ({Message}); node limit is 0", Message);
    }
}
