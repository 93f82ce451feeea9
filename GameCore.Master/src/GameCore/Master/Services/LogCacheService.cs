/*
 * Keeps an in-memory rolling log per server Guid: AddLog creates that server's queue on first
 * write and drops the oldest entries past MaxLines, and GetLogs returns a copy.
 */
using System.Collections.Concurrent;

namespace GameCore.Master.Services
{
    public class LogCacheService
    {
        private readonly ConcurrentDictionary<Guid, ConcurrentQueue<LogEntry>> _cache = new();
        private const int MaxLines = 1000; // Retain last 1000 lines

        public void AddLog(Guid serverId, DateTime time, string text, bool isError)
        {
            // Truncate massive single lines
            if (text.Length > 4096)
            {
                // A 5000-character line becomes its first 4096 characters plus the 15-character
                // suffix, 4111 in total.
                text = text.Substring(0, 4096) + "... [truncated]";
            }

            var queue = _cache.GetOrAdd(serverId, _ => new ConcurrentQueue<LogEntry>());
            queue.Enqueue(new LogEntry(time, text, isError));

            // Trim if exceeding limit
            while (queue.Count > MaxLines)
            {
                queue.TryDequeue(out _);
            }
        }

        public List<LogEntry> GetLogs(Guid serverId)
        {
            if (_cache.TryGetValue(serverId, out var queue))
            {
                return queue.ToList();
            }
            // A server that was never logged gets an empty list, not null.
            return new List<LogEntry>();
        }
    }
}
