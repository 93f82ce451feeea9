/*
 * Admin-only page that loads recent activity log entries once on initialization, with static
 * helpers that map an action string to a tag CSS class and an icon by case-insensitive keyword
 * matching, and shorten long details text.
 */
using GameCore.Master.Models;
using GameCore.Master.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;

namespace GameCore.Master.Components.Pages.Admin;

[Authorize(Roles = "Admin")]
[Route("/admin/activity")]
public partial class ActivityLogs : ComponentBase
{
    [Inject] private ActivityLogService ActivityLogService { get; set; } = null!;

    private List<ActivityLog> _logs = new();

    protected override async Task OnInitializedAsync()
    {
        await LoadData();
    }

    private async Task LoadData()
    {
        // Asks for 200 recent entries and replaces the list instead of appending to it.
        _logs = await ActivityLogService.GetRecentAsync(200);
    }

    private static string ActionTagClass(string action)
    {
        var a = action.ToLower();
        // Arms are checked in order and the first match wins, so "restart" contains "start" and
        // gets accent.
        var colour = a switch
        {
            _ when a.Contains("start") => "accent",
            _ when a.Contains("stop") => "danger",
            _ when a.Contains("create") || a.Contains("add") => "accent-2",
            _ when a.Contains("update") || a.Contains("edit") || a.Contains("change") => "warning",
            _ when a.Contains("delete") || a.Contains("remove") => "danger",
            _ when a.Contains("login") || a.Contains("logout") => "outline",
            _ => "neutral"
        };
        return $"tag tag-{colour}";
    }

    private static string GetActionIcon(string action)
    {
        var a = action.ToLower();
        // The start arm skips "restart" so it falls through to the 🔄 arm, unless an earlier
        // keyword such as "stop" also matches.
        return a switch
        {
            _ when a.Contains("start") && !a.Contains("restart") => "▶️",
            _ when a.Contains("stop") => "⏹️",
            _ when a.Contains("create") || a.Contains("add") => "➕",
            _ when a.Contains("update") || a.Contains("edit") || a.Contains("change") => "✏️",
            _ when a.Contains("delete") || a.Contains("remove") => "🗑️",
            _ when a.Contains("login") => "🔑",
            _ when a.Contains("logout") => "🚪",
            _ when a.Contains("crash") => "💥",
            _ when a.Contains("restart") => "🔄",
            _ => "📝"
        };
    }

    private static string TruncateDetails(string details)
    {
        // Text over 80 characters keeps 77 plus "...", so a 100-character string becomes exactly
        // 80.
        return details.Length <= 80 ? details : details[..77] + "...";
    }
}
