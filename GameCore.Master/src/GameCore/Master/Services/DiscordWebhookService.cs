using System.Text;
using System.Text.Json;
using GameCore.Master.Models;

namespace GameCore.Master.Services;

/// <summary>
/// Posts embeds to a Discord webhook. The URL is chosen in this order: an explicit or per-server
/// URL, then the DB setting, then appsettings.json.
/// </summary>
public class DiscordWebhookService
{
    private readonly HttpClient _httpClient;
    private readonly IConfiguration _config;
    private readonly ILogger<DiscordWebhookService> _logger;
    private readonly SettingsService _settingsService;

    public DiscordWebhookService(
        HttpClient httpClient,
        IConfiguration config,
        ILogger<DiscordWebhookService> logger,
        SettingsService settingsService)
    {
        _httpClient = httpClient;
        _config = config;
        _logger = logger;
        _settingsService = settingsService;
    }

    /// <summary>
    /// Get the current Discord webhook URL (DB setting takes priority over appsettings.json)
    /// </summary>
    private async Task<string?> GetWebhookUrlAsync()
    {
        // DB setting takes priority
        var dbValue = await _settingsService.GetValueAsync("Discord:WebhookUrl");
        // An empty DB value falls through to appsettings.json, so clearing the setting reverts to
        // the file value rather than turning notifications off.
        if (!string.IsNullOrEmpty(dbValue))
            return dbValue;

        // Fallback to appsettings.json
        return _config["Discord:WebhookUrl"];
    }

    /// <summary>
    /// Send a test notification to verify webhook configuration
    /// </summary>
    public async Task SendTestNotificationAsync(string? testUrl = null)
    {
        // An empty testUrl counts as absent. This path throws when no URL is found so the caller
        // can report it, unlike the regular notifications, which skip quietly.
        var webhookUrl = string.IsNullOrEmpty(testUrl) ? await GetWebhookUrlAsync() : testUrl;
        if (string.IsNullOrEmpty(webhookUrl))
        {
            throw new Exception("Webhook URL is not configured.");
        }

        await SendEmbedAsync(
            "🧪 Test Notification",
            "Discord integration is working correctly!",
            0x9B59B6, // Purple
            webhookUrl: webhookUrl,
            throwOnError: true
        );
    }

    /// <summary>
    /// Send notification when a server starts
    /// </summary>
    public async Task NotifyServerStartedAsync(Server server)
    {
        // A missing setting means enabled. bool.Parse accepts only "true" or "false" (any case),
        // so any other stored value throws here, outside SendEmbedAsync's catch. A non-null
        // per-server flag overrides the global one either way.
        var enabled = bool.Parse(await _settingsService.GetValueAsync("Discord:NotifyServerStart") ?? "true");
        var shouldNotify = server.NotifyOnStart ?? enabled;
        if (!shouldNotify) return;

        await SendEmbedAsync(
            "🟢 Server Started",
            $"**{server.Name}** is now running",
            0x2ECC71, // Green
            [("Node", server.Node?.Name ?? "Unknown", true)],
            server.WebhookUrl
        );
    }

    /// <summary>
    /// Send notification when a server stops
    /// </summary>
    public async Task NotifyServerStoppedAsync(Server server)
    {
        var enabled = bool.Parse(await _settingsService.GetValueAsync("Discord:NotifyServerStop") ?? "true");
        var shouldNotify = server.NotifyOnStop ?? enabled;
        if (!shouldNotify) return;

        await SendEmbedAsync(
            "🟡 Server Stopped",
            $"**{server.Name}** has been stopped",
            0xF1C40F, // Yellow
            [("Node", server.Node?.Name ?? "Unknown", true)],
            server.WebhookUrl
        );
    }

    /// <summary>
    /// Send notification when a server crashes
    /// </summary>
    public async Task NotifyServerCrashedAsync(Server server, int exitCode, string? lastOutput = null)
    {
        var enabled = bool.Parse(await _settingsService.GetValueAsync("Discord:NotifyServerCrash") ?? "true");
        var shouldNotify = server.NotifyOnCrash ?? enabled;
        if (!shouldNotify) return;

        var fields = new List<(string, string, bool)>
        {
            ("Node", server.Node?.Name ?? "Unknown", true),
            ("Exit Code", exitCode.ToString(), true)
        };

        // Keeps the tail of the output. For example, 1,200 characters become the last 500. The
        // text is wrapped in a code block, so it adds 8 characters to the field.
        if (!string.IsNullOrEmpty(lastOutput))
        {
            // Truncate to last 500 chars
            var truncated = lastOutput.Length > 500 
                ? lastOutput[^500..] 
                : lastOutput;
            fields.Add(("Last Output", $"```\n{truncated}\n```", false));
        }

        await SendEmbedAsync(
            "🔴 Server Crashed",
            $"**{server.Name}** has crashed unexpectedly",
            0xE74C3C, // Red
            fields.ToArray(),
            server.WebhookUrl
        );
    }

    /// <summary>
    /// Send notification when a node connects
    /// </summary>
    public async Task NotifyNodeConnectedAsync(string nodeName, string os)
    {
        var enabled = bool.Parse(await _settingsService.GetValueAsync("Discord:NotifyNodeConnect") ?? "true");
        // Node events have no per-server override; only the global setting applies.
        if (!enabled) return;

        await SendEmbedAsync(
            "🖥\uFE0F Node Connected",
            $"**{nodeName}** is now online",
            0x3498DB, // Blue
            [("OS", os, true)]
        );
    }

    /// <summary>
    /// Send notification when a node disconnects
    /// </summary>
    public async Task NotifyNodeDisconnectedAsync(string nodeName)
    {
        var enabled = bool.Parse(await _settingsService.GetValueAsync("Discord:NotifyNodeDisconnect") ?? "true");
        if (!enabled) return;

        await SendEmbedAsync(
            "⚠\uFE0F Node Disconnected",
            $"**{nodeName}** has gone offline",
            0xE67E22 // Orange
        );
    }

    /// <summary>
    /// Send notification when a Git repo receives a push
    /// </summary>
    public async Task NotifyGitPushAsync(GitRepo repo, string username)
    {
        // Null means enabled, like the other missing settings; only an explicit false turns it off.
        var shouldNotify = repo.NotifyOnPush ?? true;
        if (!shouldNotify) return;

        await SendEmbedAsync(
            "📦 Git Push",
            $"**{username}** pushed to **{repo.Name}**",
            0x7289DA, // Blurple
            [("Repository", repo.Slug, true)],
            repo.WebhookUrl
        );
    }

    private async Task SendEmbedAsync(
        string title,
        string description,
        int color,
        (string Name, string Value, bool Inline)[]? fields = null,
        string? webhookUrl = null,
        bool throwOnError = false)
    {
        // Only null falls back to the configured URL. An empty per-server string is not replaced
        // and causes the notification to be skipped below.
        var url = webhookUrl ?? await GetWebhookUrlAsync();
        if (string.IsNullOrEmpty(url))
        {
            _logger.LogDebug("Discord webhook URL not configured, skipping notification");
            return;
        }

        // Send errors are logged and swallowed, so a Discord outage never fails the server or node
        // operation that triggered the notification. The test notification (throwOnError) lets
        // them reach its caller.
        try
        {
            var embed = new
            {
                title,
                description,
                color,
                timestamp = DateTime.UtcNow.ToString("o"),
                footer = new { text = "GameCore" },
                fields = fields?.Select(f => new { name = f.Name, value = f.Value, inline = f.Inline }).ToArray()
            };

            // Discord reads embeds from an "embeds" array. The lowercase anonymous property names
            // are serialized unchanged, and null fields become "fields": null.
            var payload = new { embeds = new[] { embed } };
            var json = JsonSerializer.Serialize(payload);
            var content = new StringContent(json, Encoding.UTF8, "application/json");

            var response = await _httpClient.PostAsync(url, content);
            
            // A non-success status is only logged; there is no retry.
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Discord webhook failed: {StatusCode}", response.StatusCode);
                if (throwOnError) response.EnsureSuccessStatusCode();
            }
        }
        catch (Exception ex) when (!throwOnError)
        {
            _logger.LogError(ex, "Failed to send Discord webhook");
        }
    }
}
