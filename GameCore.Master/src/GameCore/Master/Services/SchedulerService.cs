/*
 * Runs a hosted background loop that, once a minute, finds enabled scheduled tasks whose next-run
 * time has passed and runs each one against its server through ServerService. It records each
 * outcome in the activity log and moves the task's next run forward from its cron expression.
 * ExecuteAsync owns the timer and keeps the loop alive across failed cycles. ProcessDueTasksAsync
 * builds a fresh scope and DbContext for every cycle and saves after each task. ExecuteTaskAsync
 * maps the task type to one server operation and reports failure by throwing.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using GameCore.Shared.DTOs;

using GameCore.Shared.Enums;

namespace GameCore.Master.Services;

public class SchedulerService : BackgroundService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<SchedulerService> _logger;
    /// <summary>
    /// Polling granularity: a task that falls due between ticks runs up to about one minute late.
    /// </summary>
    private static readonly TimeSpan CheckInterval = TimeSpan.FromMinutes(1);

    public SchedulerService(IServiceScopeFactory scopeFactory, ILogger<SchedulerService> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Scheduler Service started");
        // PeriodicTimer's first tick comes one interval after creation, so the first check happens
        // roughly 70 seconds after startup.
        await Task.Delay(TimeSpan.FromSeconds(10), stoppingToken);

        using var timer = new PeriodicTimer(CheckInterval);
        while (await timer.WaitForNextTickAsync(stoppingToken))
        {
            // Catching here means one failed cycle is only logged, and the loop carries on at the
            // next tick instead of ending the hosted service.
            try
            {
                await ProcessDueTasksAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error processing scheduled tasks");
            }
        }
    }

    private async Task ProcessDueTasksAsync()
    {
        // A new scope per cycle keeps the scoped services and the DbContext short-lived, even
        // though this hosted service lives for the whole process.
        using var scope = _scopeFactory.CreateScope();
        var dbFactory = scope.ServiceProvider.GetRequiredService<IDbContextFactory<Data.AppDbContext>>();
        var serverService = scope.ServiceProvider.GetRequiredService<ServerService>();
        var activityLog = scope.ServiceProvider.GetRequiredService<ActivityLogService>();

        using var context = await dbFactory.CreateDbContextAsync();

        var now = DateTime.UtcNow;

        // Server is included so the activity log details can show its name. A null NextRunAt never
        // satisfies the comparison in SQL, so such tasks are not picked up.
        var dueTasks = await context.ScheduledTasks
            .Where(t => t.IsEnabled && t.NextRunAt <= now)
            .Include(t => t.Server)
            .ToListAsync();

        if (!dueTasks.Any()) return;

        foreach (var task in dueTasks)
        {
            _logger.LogInformation("Executing scheduled task: {TaskName} ({TaskType})", task.Name, task.TaskType);

            var nextRun = CalculateNextRun(task.CronExpression);

            try
            {
                await ExecuteTaskAsync(task, serverService);
                task.LastRunAt = DateTime.UtcNow;
                task.PendingRetry = false;

                _logger.LogInformation("Task {TaskName} completed. Next run: {NextRun}", task.Name, nextRun);

                await activityLog.LogAsync(
                    action: "Scheduled Task Completed",
                    resourceType: "ScheduledTask",
                    resourceId: task.Id,
                    resourceName: task.Name,
                    details: $"Type: {task.TaskType}, Server: {task.Server?.Name ?? "N/A"}"
                );
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to execute task {TaskName}", task.Name);
                // Tasks are classified by message text: "offline" matches in any case, "Failed to"
                // only exactly. Every exception thrown by ExecuteTaskAsync starts with "Failed
                // to", so all of those set PendingRetry.
                var isPreCheckError = ex.Message.Contains("offline", StringComparison.OrdinalIgnoreCase) || 
                                      ex.Message.Contains("Failed to");

                task.PendingRetry = isPreCheckError;

                await activityLog.LogAsync(
                    action: "Scheduled Task Failed",
                    resourceType: "ScheduledTask",
                    resourceId: task.Id,
                    resourceName: task.Name,
                    details: $"Error: {ex.Message}{(isPreCheckError ? " (Will retry next cycle)" : "")}"
                );
            }
            finally
            {
                // NextRunAt advances whether the task succeeded or failed, so a failing task waits
                // for its next cron occurrence. An unparsable expression stores null.
                task.NextRunAt = nextRun;

                try
                {
                    // Saving per task persists earlier tasks even if a later save fails. A failed
                    // save is only logged, and its tracked changes stay in the context for the
                    // next SaveChangesAsync.
                    await context.SaveChangesAsync();
                }
                catch (Exception dbEx)
                {
                    _logger.LogError(dbEx, "Failed to save state for task {TaskId}", task.Id);
                }
            }
        }
    }

    /// <summary>
    /// Dispatches on the lowercased type. Every known type needs a ServerId, and command also needs
    /// a non-empty Command; otherwise nothing happens and the task counts as completed. An unknown
    /// type also returns normally after a warning.
    /// </summary>
    private async Task ExecuteTaskAsync(Models.ScheduledTask task, ServerService serverService)
    {
        switch (task.TaskType.ToLower())
        {
            case "restart":
                if (task.ServerId.HasValue)
                {
                    _logger.LogInformation("Restarting server {ServerId}", task.ServerId);
                    
                    // 1. Stop the server
                    var stopped = await serverService.StopServerAsync(task.ServerId.Value, graceful: true);
                    if (!stopped)
                    {
                         _logger.LogWarning("Stop command for restart might have been ignored (server already stopped?) for {ServerId}", task.ServerId);
                    }

                    // 2. Wait for it to actually stop (max 60s)
                    var isStopped = false;
                    // Allows at most 12 polls of 5 seconds, 60 seconds in all, with the first
                    // check 5 seconds after the stop. The delay takes no cancellation token, so
                    // shutdown does not cut the wait short.
                    for (int i = 0; i < 12; i++) // Check every 5s
                    {
                        await Task.Delay(5000);
                        var serverCheck = await serverService.GetServerByIdAsync(task.ServerId.Value);
                        
                        // If server gone or state is Stopped/Crashed, we consider it ready to start
                        if (serverCheck == null || serverCheck.State == ServerState.Stopped || serverCheck.State == ServerState.Crashed)
                        {
                            isStopped = true;
                            break;
                        }
                        _logger.LogInformation("Waiting for server {ServerId} to stop... ({Seconds}s)", task.ServerId, (i + 1) * 5);
                    }

                    // The start is attempted even if the server never reported Stopped or Crashed.
                    if (!isStopped)
                    {
                        _logger.LogWarning("Server {ServerId} did not stop within 60s. Forcing start anyway (might fail if ports locked).", task.ServerId);
                    }

                    // 3. Start the server
                    var started = await serverService.StartServerAsync(task.ServerId.Value);
                    // Only the start result decides whether the restart fails; a refused stop
                    // above is merely logged.
                    if (!started) throw new Exception($"Failed to start server {task.ServerId} after restart");
                }
                break;

            case "command":
                if (task.ServerId.HasValue && !string.IsNullOrEmpty(task.Command))
                {
                    _logger.LogInformation("Sending command to server {ServerId}: {Command}", task.ServerId, task.Command);
                    var sent = await serverService.SendInputAsync(task.ServerId.Value, task.Command);
                    if (!sent) 
                         throw new Exception($"Failed to send command to server {task.ServerId}");
                }
                break;

            case "stop":
                if (task.ServerId.HasValue)
                {
                    _logger.LogInformation("Stopping server {ServerId}", task.ServerId);
                    var stopped = await serverService.StopServerAsync(task.ServerId.Value, graceful: true);
                    if (!stopped) throw new Exception($"Failed to stop server {task.ServerId}");
                }
                break;

            case "start":
                if (task.ServerId.HasValue)
                {
                    _logger.LogInformation("Starting server {ServerId}", task.ServerId);
                    var started = await serverService.StartServerAsync(task.ServerId.Value);
                    if (!started) throw new Exception($"Failed to start server {task.ServerId}");
                }
                break;

            case "backup":
                if (task.ServerId.HasValue)
                {
                    _logger.LogInformation("Backing up server {ServerId}", task.ServerId);
                    // BackupTargetBucketId is passed through unchanged, including when it is null.
                    var backed = await serverService.BackupServerAsync(task.ServerId.Value, task.BackupTargetBucketId);
                    if (!backed) throw new Exception($"Failed to backup server {task.ServerId}");
                }
                break;

            case "update":
                if (task.ServerId.HasValue)
                {
                    _logger.LogInformation("Updating server {ServerId}", task.ServerId);
                    var updated = await serverService.UpdateServerAsync(task.ServerId.Value);
                    if (!updated) throw new Exception($"Failed to update server {task.ServerId}");
                }
                break;

            default:
                _logger.LogWarning("Unknown task type: {TaskType}", task.TaskType);
                break;
        }
    }

    /// <summary>
    /// Parses a five-field NCrontab expression and returns the first matching time after the
    /// current UTC time. Any exception, such as a malformed or null expression, yields null.
    /// </summary>
    public static DateTime? CalculateNextRun(string cronExpression)
    {
        try
        {
            var schedule = NCrontab.CrontabSchedule.Parse(cronExpression);
            return schedule.GetNextOccurrence(DateTime.UtcNow);
        }
        catch
        {
            return null;
        }
    }
}
