using GameCore.Shared.Enums;

namespace GameCore.Master.Components.Shared;

/// <summary>
/// Small formatting helpers the pages share.
/// </summary>
public static class UiHelpers
{
    /// <summary>
    /// Active items get the accent style and inactive ones the neutral style.
    /// </summary>
    public static string TagClass(bool active) => active ? "tag tag-accent" : "tag tag-neutral";

    public static string TagClass(ServerState state) => state switch
    {
        ServerState.Running => "tag tag-accent",
        ServerState.Crashed => "tag tag-danger",
        ServerState.Starting or ServerState.Stopping or ServerState.Installing => "tag tag-warning",
        _ => "tag tag-neutral"
    };

    public static string FormatBytes(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB", "PB"];
        double value = bytes;
        var unit = 0;
        while (Math.Abs(value) >= 1024 && unit < units.Length - 1)
        {
            value /= 1024;
            unit++;
        }
        // Plain bytes print with no decimals, for example 1023 prints as "1023 B". 1536 prints as
        // "1.5 KB". The loop uses Math.Abs so that -2048 prints as "-2 KB", and it stops at PB.
        return unit == 0 ? $"{bytes} B" : $"{value:0.#} {units[unit]}";
    }

    public static string RelativeTime(DateTime time)
    {
        // Only Local times are converted. Utc and Unspecified kinds are both read as UTC.
        var utc = time.Kind == DateTimeKind.Local ? time.ToUniversalTime() : time;
        var span = DateTime.UtcNow - utc;
        // A future time gives a negative span and reads "just now".
        if (span.TotalSeconds < 60) return "just now";
        // The cast truncates, so 119 seconds reads "1m ago".
        if (span.TotalMinutes < 60) return $"{(int)span.TotalMinutes}m ago";
        if (span.TotalHours < 24) return $"{(int)span.TotalHours}h ago";
        if (span.TotalDays < 30) return $"{(int)span.TotalDays}d ago";
        // From 30 days on, the UTC date is shown instead.
        return utc.ToString("yyyy-MM-dd");
    }
}
