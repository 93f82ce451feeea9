using GameCore.Shared.Enums;

namespace GameCore.Shared.DTOs;

public class ServerDto
{
    public Guid Id { get; set; }
    public Guid NodeId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string RelativePath { get; set; } = string.Empty;
    public string Executable { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to an empty string, not null, as do Name, RelativePath and Executable.
    /// </summary>
    public string Arguments { get; set; } = string.Empty;

    /// <summary>Curated game template id (e.g. "cs2", "rust"); empty for generic servers.</summary>
    public string? GameId { get; set; }

    /// <summary>Build/patch id the files on disk were installed from (SteamCMD buildid); null until an install completes.</summary>
    public string? InstalledVersion { get; set; }

    /// <summary>
    /// Stopped is the first ServerState member, so a new instance reads as Stopped, not Unknown.
    /// </summary>
    public ServerState State { get; set; }

    public int? ProcessId { get; set; }

    /// <summary>
    /// A point in time, whereas ServerStatusDto.Uptime is a duration.
    /// </summary>
    public DateTime? StartedAt { get; set; }

    public string NodeName { get; set; } = string.Empty;

    /// <summary>
    /// Steam AppId for the game (if applicable)
    /// </summary>
    public int? SteamAppId { get; set; }

    /// <summary>
    /// Automatically start the server on node boot/reconnect
    /// </summary>
    public bool AutoStart { get; set; } = false;

    /// <summary>
    /// Forces the server to install the Win64 branch on Linux nodes
    /// </summary>
    public bool ForceWindowsPlatform { get; set; } = false;

    /// <summary>
    /// Discord webhook URL for notifications (empty = disabled)
    /// </summary>
    public string? WebhookUrl { get; set; }

    /// <summary>
    /// Send notification when server starts
    /// </summary>
    public bool? NotifyOnStart { get; set; }

    /// <summary>
    /// Send notification when server stops
    /// </summary>
    public bool? NotifyOnStop { get; set; }

    /// <summary>
    /// Send notification when server crashes
    /// </summary>
    public bool? NotifyOnCrash { get; set; }
}

/// <summary>
/// Snapshot passed to INodeClient.UpdateServerStatus next to its own serverId argument.
/// </summary>
public class ServerStatusDto
{
    public Guid ServerId { get; set; }
    public ServerState State { get; set; }
    public int? ProcessId { get; set; }
    /// <summary>
    /// Percent scale: 50.0 means half, not 0.5.
    /// </summary>
    public double CpuUsagePercent { get; set; }
    public long MemoryUsedBytes { get; set; }
    public int PlayerCount { get; set; }
    public TimeSpan? Uptime { get; set; }
}
