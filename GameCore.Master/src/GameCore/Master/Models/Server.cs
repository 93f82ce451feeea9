using GameCore.Shared.Enums;

namespace GameCore.Master.Models;

public class Server
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid NodeId { get; set; }
    public Node Node { get; set; } = null!;
    public string Name { get; set; } = string.Empty;
    public string RelativePath { get; set; } = string.Empty;
    public string Executable { get; set; } = string.Empty;
    public string Arguments { get; set; } = string.Empty;
    public string? GameId { get; set; }
    public string? InstalledVersion { get; set; }
    public ServerState State { get; set; }
    public int? ProcessId { get; set; }
    public DateTime? StartedAt { get; set; }
    public int? SteamAppId { get; set; }
    public bool AutoStart { get; set; }
    public bool ForceWindowsPlatform { get; set; }
    public string? WebhookUrl { get; set; }
    public bool? NotifyOnStart { get; set; }
    public bool? NotifyOnStop { get; set; }
    public bool? NotifyOnCrash { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
