namespace GameCore.Master.Models;

public class ScheduledTask
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public Guid? ServerId { get; set; }
    public Server? Server { get; set; }
    /// <summary>Restart, Start, Stop, Backup, Command or Update.</summary>
    public string TaskType { get; set; } = "Restart";
    public string CronExpression { get; set; } = string.Empty;
    public string? Command { get; set; }
    public Guid? BackupTargetBucketId { get; set; }
    public bool IsEnabled { get; set; } = true;
    public DateTime? NextRunAt { get; set; }
    public DateTime? LastRunAt { get; set; }
    public bool PendingRetry { get; set; }
}
