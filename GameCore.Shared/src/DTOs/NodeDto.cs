/*
 * Describes a node for transfer between parts of the program: its identity, operating system,
 * online status and last contact, its root directory, and how many servers it hosts against an
 * optional limit. It can also carry a nested snapshot of CPU, memory and per-disk usage.
 */
using System.Collections.Generic;
using GameCore.Shared.Enums;

namespace GameCore.Shared.DTOs;

public class NodeDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public OperatingSystemType OS { get; set; }
    public string? Version { get; set; }
    public bool IsOnline { get; set; }
    public DateTime? LastSeen { get; set; }
    public string RootDirectory { get; set; } = string.Empty;
    public int ServerCount { get; set; }
    public int? GameServerLimit { get; set; }
    public SystemMetricsDto? Metrics { get; set; }
    public string? SteamUsername { get; set; }
}

public class SystemMetricsDto
{
    public double CpuUsagePercent { get; set; }
    public long MemoryUsedBytes { get; set; }
    public long MemoryTotalBytes { get; set; }
    /// <summary>
    /// Starts as an empty list, so a new snapshot holds no disks rather than null.
    /// </summary>
    public List<DiskInfoDto> Disks { get; set; } = [];
}

public class DiskInfoDto
{
    public string Name { get; set; } = string.Empty;
    public long TotalBytes { get; set; }
    /// <summary>
    /// Byte counts use long, so sizes above two gigabytes fit.
    /// </summary>
    public long FreeBytes { get; set; }
}
