/*
 * Groups three kinds of operation: control of server processes, file operations addressed by
 * relative path, and system tasks such as reading metrics, installing or updating games, and
 * taking backups. Every call returns a task, and most report success as a boolean.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using GameCore.Shared.DTOs;
using GameCore.Shared.Enums;

namespace GameCore.Shared.Interfaces;

/// <summary>
/// Methods that the Controller (Client) can invoke on the Agent (Node) via SignalR
/// </summary>
public interface INodeHub
{
    // Server control
    Task<bool> StartServer(Guid serverId, string executable, string arguments);
    /// <summary>
    /// Graceful defaults to true, so a caller that leaves it out asks for a graceful stop.
    /// </summary>
    Task<bool> StopServer(Guid serverId, bool graceful = true);
    Task<bool> RestartServer(Guid serverId);
    Task SendInput(Guid serverId, string input);

    // File management
    Task<DirectoryListingDto> GetDirectoryContents(string relativePath);
    Task<string> ReadFile(string relativePath);
    Task<bool> WriteFile(string relativePath, string content);
    Task<bool> DeleteFile(string relativePath);
    Task<bool> CreateDirectory(string relativePath);

    // System
    Task<SystemMetricsDto> GetSystemMetrics();
    /// <summary>
    /// Login defaults to null when left out; UpdateGame takes no login at all.
    /// </summary>
    Task<bool> InstallGame(int appId, string installPath, string? login = null);
    Task<bool> UpdateGame(int appId, string installPath);
    Task<string> BackupServer(Guid serverId, string backupPath);
}
