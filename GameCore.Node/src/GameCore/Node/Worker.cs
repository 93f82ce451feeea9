using GameCore.Node.Services;
using GameCore.Shared.Interfaces;

namespace GameCore.Node;

/// <summary>
/// Connects to the Master once the node listens, then every 30 s sends a heartbeat, the system
/// metrics and the status of running servers (the Master marks a node offline after 2 minutes of silence).
/// </summary>
public class Worker : BackgroundService
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(30);

    private readonly HubConnectionService _hub;
    private readonly SystemInfoService _systemInfo;
    private readonly ProcessRunnerService _processRunner;
    private readonly IHostApplicationLifetime _lifetime;
    private readonly IConfiguration _config;
    private readonly ILogger<Worker> _logger;

    public Worker(HubConnectionService hub, SystemInfoService systemInfo, ProcessRunnerService processRunner,
        IHostApplicationLifetime lifetime, IConfiguration config, ILogger<Worker> logger)
    {
        _hub = hub;
        _systemInfo = systemInfo;
        _processRunner = processRunner;
        _lifetime = lifetime;
        _config = config;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The listen address (sent in ReportNodeInfo) is known once the server has started.
        var started = new TaskCompletionSource();
        using (_lifetime.ApplicationStarted.Register(() => started.TrySetResult()))
        using (stoppingToken.Register(() => started.TrySetCanceled()))
        {
            try { await started.Task; } catch (OperationCanceledException) { return; }
        }

        await _hub.StartAsync(stoppingToken);
        var root = _config["Node:RootDirectory"] ?? "/opt/GameCore";
        using var timer = new PeriodicTimer(Interval);
        try
        {
            do
            {
                var nodeId = _hub.NodeId;
                if (nodeId == Guid.Empty) continue;
                try
                {
                    await _hub.InvokeAsync(nameof(INodeClient.Heartbeat), nodeId);
                    await _hub.InvokeAsync(nameof(INodeClient.UpdateNodeMetrics), nodeId, await _systemInfo.GetMetricsAsync(root));
                    await _processRunner.ReportStatusAsync();
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Heartbeat failed");
                }
            } while (await timer.WaitForNextTickAsync(stoppingToken));
        }
        catch (OperationCanceledException) { }
        finally
        {
            await _hub.StopAsync();
        }
    }
}
