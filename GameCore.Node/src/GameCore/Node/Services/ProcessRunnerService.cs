/*
 * Launches game server processes under the Servers folder and tracks each one in a concurrent map
 * keyed by server id, from start until exit. StartAsync spawns the process and starts two reader
 * tasks. These forward stdout and stderr lines to the hub and keep a rolling tail of recent
 * output, then hand off to a monitor task that waits for the exit. The monitor removes the entry
 * and reports Stopped, or reports Crashed with the exit code and the buffered tail when the exit
 * was unrequested and non-zero. StopAsync sets a stop flag before signalling so the monitor sees
 * it, and RestartAsync reuses the executable and arguments recorded on the last successful start.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using GameCore.Shared.DTOs;
using GameCore.Shared.Enums;
using GameCore.Shared.Helpers;
using GameCore.Shared.Interfaces;

namespace GameCore.Node.Services;

/// <summary>
/// Runs game server processes from &lt;root&gt;/Servers, streams their output to the Master and reports
/// their state; an exit with a non-zero code that nobody asked for is reported as a crash.
/// </summary>
public class ProcessRunnerService
{
    /// <summary>
    /// Size of the rolling output tail per server: with 20, the 21st line pushes out the first, and
    /// a crash report carries at most this many lines.
    /// </summary>
    private const int LastLineCount = 20;
    /// <summary>
    /// Grace period a signalled process gets before the watcher in StopAsync kills its whole tree.
    /// </summary>
    private static readonly TimeSpan GracefulTimeout = TimeSpan.FromSeconds(30);

    private readonly IConfiguration _config;
    private readonly ILogger<ProcessRunnerService> _logger;
    private readonly HubConnectionService _hub;
    /// <summary>
    /// Holds live processes only; the monitor removes an entry once its process exits, so being in
    /// this map is what "running" means to every public method.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, RunningServer> _running = new();
    /// <summary>
    /// Outlives the process entry so RestartAsync can relaunch a server after it stopped or
    /// crashed; written only after a successful start and holding the executable as passed in, not
    /// the combined full path.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, (string Executable, string Arguments)> _lastStart = new();

    private sealed class RunningServer
    {
        public required Process Process { get; init; }
        public required DateTime StartedAt { get; init; }
        /// <summary>
        /// Shared by the stdout and stderr pumps and read by the monitor, so every access locks on
        /// the queue itself.
        /// </summary>
        public Queue<string> LastLines { get; } = new();
        /// <summary>
        /// Set by StopAsync before any signal; the monitor reads it to tell a requested stop from a
        /// crash, and ReportStatusAsync to report Stopping instead of Running.
        /// </summary>
        public bool StopRequested { get; set; }
        /// <summary>
        /// Completes when the monitor finishes; it starts completed, so awaiting it before
        /// MonitorAsync is assigned does not block.
        /// </summary>
        public Task Exited { get; set; } = Task.CompletedTask;
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int kill(int pid, int sig);

    public ProcessRunnerService(IConfiguration config, ILogger<ProcessRunnerService> logger, HubConnectionService hub)
    {
        _config = config;
        _logger = logger;
        _hub = hub;
    }

    /// <summary>
    /// Falls back to the default root when Node:RootDirectory is unset, giving
    /// /opt/GameCore/Servers.
    /// </summary>
    private string ServersRoot => Path.Combine(_config["Node:RootDirectory"] ?? "/opt/GameCore", "Servers");

    public async Task<bool> StartAsync(Guid serverId, string executable, string arguments)
    {
        if (_running.TryGetValue(serverId, out var existing))
        {
            // Already running (e.g. AutoStart after the Master reconnected): report it again.
            await SendStatusAsync(serverId, existing, ServerState.Running);
            return true;
        }
        // A null from SafeCombine and a missing file both refuse the start with false, before any
        // status is sent.
        var fullPath = PathNormalizer.SafeCombine(ServersRoot, executable);
        if (fullPath == null || !File.Exists(fullPath))
        {
            _logger.LogWarning("Executable not found or unsafe: {Executable}", executable);
            return false;
        }

        // Stdin is redirected so SendInputAsync can write console commands and the Windows
        // graceful stop can close it; null arguments become an empty string here and in the
        // recorded start.
        var startInfo = new ProcessStartInfo(fullPath, arguments ?? "")
        {
            WorkingDirectory = Path.GetDirectoryName(fullPath)!,
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
            CreateNoWindow = true
        };

        Process process;
        try
        {
            // Starting is sent inside the try, so a hub failure here is handled like a failed
            // launch and answered with Stopped.
            await _hub.InvokeAsync(nameof(INodeClient.UpdateServerStatus), serverId, new ServerStatusDto { ServerId = serverId, State = ServerState.Starting });
            process = Process.Start(startInfo) ?? throw new InvalidOperationException("Process.Start returned null");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to start server {ServerId} ({Path})", serverId, fullPath);
            await _hub.InvokeAsync(nameof(INodeClient.UpdateServerStatus), serverId, new ServerStatusDto { ServerId = serverId, State = ServerState.Stopped });
            return false;
        }

        var server = new RunningServer { Process = process, StartedAt = DateTime.UtcNow };
        // Registered before MonitorAsync starts, so even a process that exits at once has its
        // entry removed by the monitor rather than left behind.
        _running[serverId] = server;
        _lastStart[serverId] = (executable, arguments ?? "");
        _logger.LogInformation("Started server {ServerId}: {Path} {Arguments} (pid {Pid})", serverId, fullPath, arguments, process.Id);

        // Both streams are read concurrently; reading only one could let the other's pipe buffer
        // fill and stall the process.
        var pumps = new[]
        {
            PumpAsync(serverId, server, process.StandardOutput, false),
            PumpAsync(serverId, server, process.StandardError, true)
        };
        // The monitor receives the pump tasks so it can wait for their final lines before
        // reporting the exit.
        server.Exited = MonitorAsync(serverId, server, pumps);
        await SendStatusAsync(serverId, server, ServerState.Running);
        return true;
    }

    private async Task PumpAsync(Guid serverId, RunningServer server, StreamReader reader, bool isError)
    {
        try
        {
            string? line;
            // ReadLineAsync returns null at end of stream, which ends the loop once the process
            // closes the pipe.
            while ((line = await reader.ReadLineAsync()) != null)
            {
                lock (server.LastLines)
                {
                    server.LastLines.Enqueue(line);
                    if (server.LastLines.Count > LastLineCount) server.LastLines.Dequeue();
                }
                // Each hub send is awaited before the next read, so lines from one stream reach
                // the Master in the order they were read.
                await _hub.InvokeAsync(nameof(INodeClient.StreamLog), serverId, line, isError);
            }
        }
        catch (Exception ex)
        {
            // A read or hub failure only ends this pump, at debug level; the monitor still reports
            // the exit.
            _logger.LogDebug(ex, "Output of server {ServerId} ended", serverId);
        }
    }

    private async Task MonitorAsync(Guid serverId, RunningServer server, Task[] pumps)
    {
        await server.Process.WaitForExitAsync();
        // Let the last output arrive; children that keep the pipes open must not hold this up.
        await Task.WhenAny(Task.WhenAll(pumps), Task.Delay(TimeSpan.FromSeconds(2)));
        // ExitCode is read before Dispose, after which it is no longer available.
        var exitCode = server.Process.ExitCode;
        // Removed before the final status goes out, so a new StartAsync for this id launches a
        // fresh process instead of re-reporting the old one.
        _running.TryRemove(serverId, out _);
        server.Process.Dispose();

        // A requested stop counts as clean whatever its code, including a kill after the grace
        // period, and so does an unrequested exit with code 0; only an unrequested non-zero exit
        // reaches the crash path.
        if (server.StopRequested || exitCode == 0)
        {
            _logger.LogInformation("Server {ServerId} stopped (exit code {ExitCode})", serverId, exitCode);
            await _hub.InvokeAsync(nameof(INodeClient.UpdateServerStatus), serverId, new ServerStatusDto { ServerId = serverId, State = ServerState.Stopped });
            return;
        }

        string lastOutput;
        // The tail is copied under the lock because a pump may still be writing after the 2 s wait
        // gave up.
        lock (server.LastLines) lastOutput = string.Join("\n", server.LastLines);
        _logger.LogWarning("Server {ServerId} crashed with exit code {ExitCode}", serverId, exitCode);
        await _hub.InvokeAsync(nameof(INodeClient.UpdateServerStatus), serverId, new ServerStatusDto { ServerId = serverId, State = ServerState.Crashed });
        // The Crashed status goes first, then the separate crash event with the exit code and the
        // tail lines joined by newlines.
        await _hub.InvokeAsync(nameof(INodeClient.ServerCrashed), serverId, exitCode, lastOutput);
    }

    /// <summary>
    /// Graceful: SIGTERM (Windows: stdin closed), killed if still running after 30 s. Otherwise the
    /// process tree is killed at once. Returns false when the server is not running.
    /// </summary>
    public async Task<bool> StopAsync(Guid serverId, bool graceful)
    {
        if (!_running.TryGetValue(serverId, out var server)) return false;
        // The flag is set before signalling, so however fast the process exits, the monitor
        // classifies the exit as requested.
        server.StopRequested = true;
        await SendStatusAsync(serverId, server, ServerState.Stopping);
        try
        {
            if (!graceful)
            {
                // A forced stop returns without scheduling the timeout watcher; the monitor still
                // reports Stopped.
                server.Process.Kill(entireProcessTree: true);
                return true;
            }
            if (OperatingSystem.IsWindows()) server.Process.StandardInput.Close();
            else kill(server.Process.Id, 15);
        }
        catch (Exception ex)
        {
            // A failed signal is only logged; the watcher below still runs and kills the process
            // after the grace period if it remains.
            _logger.LogWarning(ex, "Stopping server {ServerId} failed", serverId);
        }
        // Fire-and-forget watcher: if Exited has not completed within GracefulTimeout, the tree is
        // killed; StopAsync itself returns without waiting for the exit.
        _ = Task.Run(async () =>
        {
            if (await Task.WhenAny(server.Exited, Task.Delay(GracefulTimeout)) == server.Exited) return;
            _logger.LogWarning("Server {ServerId} did not stop within {Timeout}; killing it", serverId, GracefulTimeout);
            try { server.Process.Kill(entireProcessTree: true); } catch (Exception ex) { _logger.LogDebug(ex, "Kill failed"); }
        });
        return true;
    }

    /// <summary>Stops the server (gracefully) if it runs, then starts it with its last executable and arguments.</summary>
    public async Task<bool> RestartAsync(Guid serverId)
    {
        // Only ids with a recorded successful start on this node can be restarted.
        if (!_lastStart.TryGetValue(serverId, out var last))
        {
            _logger.LogWarning("Restart of {ServerId} refused: it was not started by this node", serverId);
            return false;
        }
        if (_running.TryGetValue(serverId, out var server))
        {
            await StopAsync(serverId, graceful: true);
            // Waiting for Exited means the monitor has removed the entry and sent Stopped, so
            // StartAsync then launches anew instead of re-reporting the old process.
            await server.Exited;
        }
        return await StartAsync(serverId, last.Executable, last.Arguments);
    }

    public async Task SendInputAsync(Guid serverId, string input)
    {
        if (!_running.TryGetValue(serverId, out var server))
        {
            _logger.LogWarning("Input for server {ServerId} dropped: not running", serverId);
            return;
        }
        await server.Process.StandardInput.WriteLineAsync(input);
        // Flushed after every line so the process sees the command at once rather than when the
        // writer's buffer fills.
        await server.Process.StandardInput.FlushAsync();
    }

    /// <summary>Sends the status (process id, uptime) of every running server.</summary>
    public async Task ReportStatusAsync()
    {
        // Enumerates the concurrent map while it may change; an entry removed mid-loop may or may
        // not be reported, and the loop does not throw.
        foreach (var (serverId, server) in _running)
            await SendStatusAsync(serverId, server, server.StopRequested ? ServerState.Stopping : ServerState.Running);
    }

    private Task SendStatusAsync(Guid serverId, RunningServer server, ServerState state)
    {
        int? pid = null;
        // Id throws InvalidOperationException when no process is associated, for example after the
        // monitor disposed it; the status then carries a null process id.
        try { pid = server.Process.Id; } catch (InvalidOperationException) { }
        // Uptime counts from the UTC time the entry was created, so 90 s after start it reads
        // 00:01:30.
        return _hub.InvokeAsync(nameof(INodeClient.UpdateServerStatus), serverId, new ServerStatusDto
        {
            ServerId = serverId,
            State = state,
            ProcessId = pid,
            Uptime = DateTime.UtcNow - server.StartedAt
        });
    }
}
