/*
 * Checks the configured licence key once at host start-up by posting it to the licence server, and
 * sets GameServerLimit from the answer. A missing setting, an HTTP error, a refusal or any
 * exception leaves the limit at 0. HubConnectionService reads the limit when it reports node info
 * to the Master.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using GameCore.Shared.DTOs;
using GameCore.Shared.Enums;

namespace GameCore.Node.Services;

/// <summary>
/// Verifies License:Key with the licence server (License:ServerUrl) at start-up. Until a licence is
/// verified valid the game server limit is 0; a valid licence without a limit (null or -1) is unlimited (null).
/// </summary>
public class LicensingService : IHostedService
{
    private readonly HttpClient _httpClient;
    private readonly IConfiguration _config;
    private readonly ILogger<LicensingService> _logger;

    /// <summary>
    /// 0 until verification succeeds; null means no limit.
    /// </summary>
    public int? GameServerLimit { get; private set; } = 0;

    public LicensingService(HttpClient httpClient, IConfiguration config, ILogger<LicensingService> logger)
    {
        _httpClient = httpClient;
        _config = config;
        _logger = logger;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        var key = _config["License:Key"];
        var serverUrl = _config["License:ServerUrl"];
        if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(serverUrl))
        {
            _logger.LogWarning("No licence key or licence server configured: game server limit is 0");
            return;
        }
        try
        {
            // The anonymous object serializes with the property names Key and LicenseType as
            // written, since no naming policy is set.
            var body = JsonSerializer.Serialize(new { Key = key, LicenseType = LicenseType.Node });
            var response = await _httpClient.PostAsync(serverUrl, new StringContent(body, Encoding.UTF8, "application/json"), cancellationToken);
            // A non-success status throws into the catch below, so the limit stays 0.
            response.EnsureSuccessStatusCode();
            var result = await response.Content.ReadFromJsonAsync<LicenseVerificationResponse>(cancellationToken);
            if (result is not { IsValid: true })
            {
                _logger.LogWarning("Licence refused: {Message}; game server limit is 0", result?.Message);
                return;
            }
            // Example: an answer of 25 sets 25 and 0 keeps 0, while null and -1 both become null,
            // which the log shows as unlimited.
            GameServerLimit = result.GameServerLimit is null or -1 ? null : result.GameServerLimit;
            _logger.LogInformation("Licence valid; game server limit {Limit}", GameServerLimit?.ToString() ?? "unlimited");
        }
        catch (Exception ex)
        {
            _logger.LogError("Licence verification at {Url} failed: {Error}; game server limit is 0", serverUrl, ex.Message);
        }
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
