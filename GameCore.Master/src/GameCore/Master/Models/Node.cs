using GameCore.Shared.Enums;

namespace GameCore.Master.Models;

public class Node
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public string ApiKey { get; set; } = string.Empty;
    public OperatingSystemType OS { get; set; }
    public string? Version { get; set; }
    /// <summary>Base URL of the node's HTTP APIs (S3, Git, files), reported by the node.</summary>
    public string? ApiUrl { get; set; }
    public bool IsOnline { get; set; }
    public DateTime? LastSeen { get; set; }
    public string RootDirectory { get; set; } = string.Empty;
    /// <summary>null or -1 = unlimited, 0 = none (the node's licence); the database makes it 0 until the node reports its limit.</summary>
    public int? GameServerLimit { get; set; }
    public string? SteamUsername { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public List<Server> Servers { get; set; } = new();
}
