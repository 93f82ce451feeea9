namespace GameCore.Master.Services;

/// <summary>One line of a server's console output (LogCacheService).</summary>
public record LogEntry(DateTime Time, string Text, bool IsError);
