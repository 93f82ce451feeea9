using System;
using System.Threading.Tasks;
using GameCore.Shared.DTOs;
using GameCore.Shared.Enums;

namespace GameCore.Shared.Interfaces;

/// <summary>
/// Events and methods that the Agent (Node) sends back to the Controller (Client) via SignalR
/// </summary>
public interface INodeClient
{
    // Server events
    Task UpdateServerStatus(Guid serverId, ServerStatusDto status);
    Task UpdateNodeMetrics(Guid nodeId, SystemMetricsDto metrics);

    /// <summary>
    /// isError defaults to false, so callers that omit it send an ordinary line.
    /// </summary>
    Task StreamLog(Guid serverId, string line, bool isError = false);

    Task ServerCrashed(Guid serverId, int exitCode, string lastOutput);

    /// <summary>
    /// sizeBytes is a long, so backups over about 2 GiB still fit.
    /// </summary>
    Task BackupComplete(Guid serverId, string backupPath, long sizeBytes);

    Task InstallProgress(Guid serverId, int progressPercent, string status);

    // Node registration
    Task<Guid> RegisterNode(string apiKey, OperatingSystemType os, string rootDirectory);

    Task Heartbeat(Guid nodeId);
}
