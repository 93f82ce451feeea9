namespace GameCore.Master.Services;

/// <summary>
/// Relays the completion of file downloads to subscribers.
/// </summary>
public class DownloadTrackerService
{
    /// <summary>Raised when a download finishes (success or error).</summary>
    public event Action<string, string, bool, string?>? OnDownloadComplete;

    /// <summary>
    /// Handlers run synchronously on the caller's thread, and nothing happens when no one is
    /// subscribed. A handler exception propagates to the caller.
    /// </summary>
    public void NotifyDownloadComplete(string gameId, string fileName, bool success, string? error)
    {
        OnDownloadComplete?.Invoke(gameId, fileName, success, error);
    }
}
