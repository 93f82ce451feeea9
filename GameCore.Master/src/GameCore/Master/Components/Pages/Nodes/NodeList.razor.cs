/*
 * Renders the node management page by building its render tree by hand: a header showing the node
 * count against the license limit, dismissable error and status banners, an admin-only
 * registration form, a one-time API key panel and a table of nodes. The list in _nodes comes from
 * NodeService on initialization and is reloaded after a node is created or deleted, or when Scan
 * is clicked. Every handler only writes the private fields. Because each callback is created with
 * this component as receiver, Blazor re-renders after the handler finishes, so the banners, key
 * panel and table always reflect those fields. Failures from the services are caught and shown as
 * banner text rather than propagated.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Authorization;
using GameCore.Shared.DTOs;
using GameCore.Shared.Enums;
using GameCore.Master.Components.Shared;
using GameCore.Master.Services;

namespace GameCore.Master.Components.Pages.Nodes;

/// <summary>
/// Any authenticated user can open the page; the AuthorizeView blocks further down narrow only the
/// register form and the per-row Update and Delete buttons to the Admin role.
/// </summary>
[Authorize]
[Route("/nodes")]
[InteractiveServerRenderMode]
public class NodeList : ComponentBase
{
    [Inject] private LicensingService LicensingService { get; set; } = default!;
    [Inject] private UpdateService UpdateService { get; set; } = default!;
    [Inject] private NodeService NodeService { get; set; } = default!;
    
    /// <summary>
    /// Replaced as a whole by LoadNodes rather than edited in place; its Count feeds both the
    /// header counter and the limit tag colour.
    /// </summary>
    private List<NodeDto> _nodes = new();
    private string _newNodeName = "";
    /// <summary>
    /// Keeps the key from the last successful creation until the next one; Acknowledge only flips
    /// _showApiKey, so the value itself stays in memory.
    /// </summary>
    private string? _createdApiKey = "";
    private bool _showApiKey = false;
    /// <summary>
    /// Each banner shows while its field is non-empty, and its Clear button sets it back to null.
    /// </summary>
    private string? _errorMessage = null;
    private string? _statusMessage = null;

    /// <summary>
    /// NodeLimit is nullable and -1 means unlimited. With a limit of 5, five nodes give "tag
    /// tag-danger" and four give "tag tag-accent". A null limit also gives accent, because a lifted
    /// comparison with null is false.
    /// </summary>
    private string NodeLimitTagClass =>
        LicensingService.NodeLimit > -1 && _nodes.Count >= LicensingService.NodeLimit
            ? "tag tag-danger"
            : "tag tag-accent";

    /// <summary>
    /// Sequence numbers are fixed literals so the diff can match elements between renders; the
    /// helpers below are given ranges that do not overlap within this builder.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "NODE GRID - GameCore")));
        builder.CloseComponent();

        builder.OpenComponent<PageHeader>(3);
        builder.AddComponentParameter(4, "Title", "Node Grid");
        builder.AddComponentParameter(5, "Subtitle", "Remote agent management");
        builder.AddAttribute(6, "Actions", (RenderFragment)RenderNodeLimit);
        builder.CloseComponent();

        if (!string.IsNullOrEmpty(_errorMessage))
        {
            // RenderMessage uses sequence through sequence+13, so the error banner takes 10–23.
            RenderMessage(builder, 10, "var(--status-danger)", "<span>⚠ Error:</span>", _errorMessage, () => _errorMessage = null);
        }

        if (!string.IsNullOrEmpty(_statusMessage))
        {
            // The status banner takes 30–43, which stays below the 50 used by the AuthorizeView.
            RenderMessage(builder, 30, "var(--status-online)", "<span>✓ Update:</span>", _statusMessage, () => _statusMessage = null);
        }

        builder.OpenComponent<AuthorizeView>(50);
        builder.AddComponentParameter(51, "Roles", "Admin");
        // The authentication state is ignored; the method group RenderRegisterForm is converted to
        // the RenderFragment that the view renders for Admin users.
        builder.AddAttribute(52, "Authorized", (RenderFragment<AuthenticationState>)(_ => RenderRegisterForm));
        builder.CloseComponent();

        // Set only by a successful CreateNode and cleared by the Acknowledge button.
        if (_showApiKey)
        {
            RenderApiKey(builder);
        }

        RenderNodeTable(builder);
    }

    /// <summary>
    /// Renders the "Units: count / limit" tag placed in the header's Actions slot.
    /// </summary>
    private void RenderNodeLimit(RenderTreeBuilder builder)
    {
        var limit = LicensingService.NodeLimit;

        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", NodeLimitTagClass);
        builder.AddAttribute(2, "style", "font-family: var(--font-mono); font-size: 13px");
        builder.AddMarkupContent(3, "\r\n            Units: ");
        builder.AddContent(4, _nodes.Count);
        builder.AddContent(5, " / ");
        // Example: a limit of 10 prints "10", while null or -1 prints the infinity sign.
        builder.AddContent(6, limit is null or -1 ? "∞" : limit.Value.ToString());
        builder.CloseElement();
    }

    /// <summary>
    /// Emits one banner using fourteen consecutive sequence numbers starting at sequence, so
    /// callers must space their base values at least fourteen apart.
    /// </summary>
    private void RenderMessage(RenderTreeBuilder builder, int sequence, string color, string label, string? message, Action clear)
    {
        builder.OpenElement(sequence, "div");
        builder.AddAttribute(sequence + 1, "class", "card");
        builder.AddAttribute(sequence + 2, "style", $"margin-bottom:var(--space-4);border:1px solid {color}");
        builder.OpenElement(sequence + 3, "div");
        builder.AddAttribute(sequence + 4, "style", "display:flex;justify-content:space-between;align-items:center");
        builder.OpenElement(sequence + 5, "div");
        builder.AddAttribute(sequence + 6, "style", $"color:{color};font-weight:600;display:flex;align-items:center;gap:var(--space-2)");
        // The label is inserted as raw markup, while the message goes in as text content and is
        // therefore HTML-encoded.
        builder.AddMarkupContent(sequence + 7, label);
        builder.OpenElement(sequence + 8, "span");
        builder.AddContent(sequence + 9, message);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(sequence + 10, "button");
        builder.AddAttribute(sequence + 11, "class", "btn btn-secondary");
        // The clear action only nulls a field; the re-render after the callback removes the
        // banner.
        builder.AddAttribute(sequence + 12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, clear));
        builder.AddContent(sequence + 13, "Clear");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders the name input and the create button; it is reached only through the Admin-only
    /// AuthorizeView.
    /// </summary>
    private void RenderRegisterForm(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card");
        builder.AddAttribute(2, "style", "margin-bottom:var(--space-4)");
        builder.AddMarkupContent(3, "<div class=\"card-title\" style=\"font-size:14px;margin-bottom:var(--space-3)\">Register New Node</div>");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "style", "display:flex;gap:var(--space-3);align-items:flex-end");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "field");
        builder.AddAttribute(8, "style", "flex:1;margin-bottom:0");
        builder.AddMarkupContent(9, "<label>Identifier</label>");
        builder.OpenElement(10, "input");
        builder.AddAttribute(11, "type", "text");
        builder.AddAttribute(12, "class", "input");
        builder.AddAttribute(13, "placeholder", "e.g., gcore-node-01");
        builder.AddAttribute(14, "value", BindConverter.FormatValue(_newNodeName));
        // The binder writes _newNodeName on the change event, which fires on blur or Enter rather
        // than on every keystroke, so the button's disabled state updates only then.
        builder.AddAttribute(15, "onchange", EventCallback.Factory.CreateBinder(this, value => _newNodeName = value, _newNodeName));
        // Tells the renderer that this event updates the value attribute, so its own value is not
        // reapplied over the user's typing.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(16, "button");
        builder.AddAttribute(17, "class", "btn btn-primary");
        builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateNode));
        // Whitespace-only names keep the button disabled; CreateNode repeats the same check.
        builder.AddAttribute(19, "disabled", string.IsNullOrWhiteSpace(_newNodeName));
        builder.AddMarkupContent(20, "\r\n                    + Initialize Node\r\n                ");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Shows the key returned by the last creation, displayed only while _showApiKey is true.
    /// </summary>
    private void RenderApiKey(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card");
        builder.AddAttribute(2, "style", "margin-bottom:var(--space-4);border:2px solid var(--status-online)");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "style", "display:flex;align-items:center;justify-content:space-between;margin-bottom:var(--space-3)");
        builder.AddMarkupContent(5, "<span class=\"card-title\" style=\"font-size:14px;color:var(--status-online)\">🔑 API Key Generated</span>");
        builder.OpenElement(6, "button");
        builder.AddAttribute(7, "class", "btn btn-secondary");
        builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _showApiKey = false));
        builder.AddContent(9, "Acknowledge");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(10, "<p class=\"text-muted\" style=\"margin-bottom:var(--space-2);font-size:13px\">\r\n            Save this key immediately. It will not be displayed again.\r\n        </p>");

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "text-mono");
        builder.AddAttribute(13, "style", "display:block;background:#0d0e16;padding:var(--space-3);border:1px solid var(--status-online);border-radius:var(--radius-md);color:var(--status-online);font-size:15px;word-break:break-all");
        builder.AddContent(14, _createdApiKey);
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderNodeTable(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "style", "display:flex;align-items:center;justify-content:space-between;margin-bottom:var(--space-3)");
        builder.AddMarkupContent(4, "<span class=\"card-title\" style=\"font-size:14px\">Registered Nodes</span>");
        builder.OpenElement(5, "button");
        builder.AddAttribute(6, "class", "btn btn-secondary");
        // Scan calls LoadNodes directly, and the component re-renders when the returned task
        // completes.
        builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadNodes));
        builder.AddMarkupContent(8, "↻ Scan");
        builder.CloseElement();
        builder.CloseElement();

        // An empty list, including the case where the first load failed, shows the empty-state
        // block instead of the table.
        if (_nodes.Any())
        {
            builder.OpenElement(9, "table");
            builder.AddAttribute(10, "class", "gc-table table");
            builder.AddMarkupContent(11, "<thead><tr><th>Name</th><th>OS</th><th>Version</th><th>Root Path</th><th>Status</th><th>Last Seen</th><th>Servers</th><th>Actions</th></tr></thead>");
            builder.OpenElement(12, "tbody");
            foreach (var node in _nodes)
            {
                // Each row gets its own region, so RenderNodeRow can number its frames from 0 for
                // every node without clashing with the other rows.
                builder.OpenRegion(13);
                RenderNodeRow(builder, node);
                builder.CloseRegion();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(14, "<div class=\"empty-state\"><div class=\"empty-icon\">📡</div><div>No nodes detected</div><div class=\"text-muted\">Register a new node to begin.</div></div>");
        }

        builder.CloseElement();
    }

    private void RenderNodeRow(RenderTreeBuilder builder, NodeDto node)
    {
        builder.OpenElement(0, "tr");

        builder.OpenElement(1, "td");
        builder.AddAttribute(2, "data-label", "NAME");
        builder.AddAttribute(3, "class", "text-mono");
        builder.AddAttribute(4, "style", "font-weight:600");
        builder.AddContent(5, node.Name);
        builder.CloseElement();

        builder.OpenElement(6, "td");
        builder.AddAttribute(7, "data-label", "OS");
        // Any OS value other than Windows is displayed as Linux.
        builder.AddContent(8, node.OS == OperatingSystemType.Windows ? "Windows" : "Linux");
        builder.CloseElement();

        builder.OpenElement(9, "td");
        builder.AddAttribute(10, "data-label", "VERSION");
        builder.AddAttribute(11, "class", "text-mono text-muted");
        builder.AddAttribute(12, "style", "font-size:12.5px");
        // Example: Version "1.4.2" displays "v1.4.2", while null or empty displays "unknown".
        builder.AddContent(13, string.IsNullOrEmpty(node.Version) ? "unknown" : "v" + node.Version);
        builder.CloseElement();

        builder.OpenElement(14, "td");
        builder.AddAttribute(15, "data-label", "ROOT PATH");
        builder.AddAttribute(16, "class", "text-mono text-muted");
        builder.AddAttribute(17, "style", "font-size:12.5px");
        builder.AddContent(18, string.IsNullOrEmpty(node.RootDirectory) ? "—" : node.RootDirectory);
        builder.CloseElement();

        builder.OpenElement(19, "td");
        builder.AddAttribute(20, "data-label", "STATUS");
        builder.OpenElement(21, "span");
        builder.AddAttribute(22, "class", node.IsOnline ? "tag tag-accent" : "tag tag-neutral");
        builder.AddContent(23, node.IsOnline ? "Online" : "Offline");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(24, "td");
        builder.AddAttribute(25, "data-label", "LAST SEEN");
        if (node.LastSeen.HasValue)
        {
            builder.OpenElement(26, "span");
            builder.AddAttribute(27, "class", "text-mono");
            builder.AddAttribute(28, "style", "font-size:12.5px");
            // Only the time of day is shown; the date part of LastSeen is not displayed.
            builder.AddContent(29, node.LastSeen.Value.ToString("HH:mm:ss"));
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(30, "<span style=\"color:var(--status-danger)\">Never</span>");
        }
        builder.CloseElement();

        builder.OpenElement(31, "td");
        builder.AddAttribute(32, "data-label", "SERVERS");
        builder.AddAttribute(33, "class", "text-mono");
        builder.AddAttribute(34, "style", "font-weight:600");
        builder.AddContent(35, node.ServerCount);
        builder.CloseElement();

        builder.OpenElement(36, "td");
        builder.AddAttribute(37, "data-label", "ACTIONS");
        builder.AddAttribute(38, "class", "gc-td-actions");
        builder.AddAttribute(39, "style", "display:flex;gap:var(--space-2)");
        builder.OpenElement(40, "a");
        builder.AddAttribute(41, "href", "nodes/" + node.Id);
        builder.AddAttribute(42, "class", "btn btn-secondary");
        builder.AddAttribute(43, "title", "View Details");
        builder.AddContent(44, "Details");
        builder.CloseElement();
        builder.OpenComponent<AuthorizeView>(45);
        builder.AddComponentParameter(46, "Roles", "Admin");
        // Each lambda captures the node of its own iteration, so the Update and Delete buttons act
        // on that row's Id. The inner builder has its own sequence space, which is why it starts
        // again at 0.
        builder.AddAttribute(47, "Authorized", (RenderFragment<AuthenticationState>)(_ => actions =>
        {
            actions.OpenElement(0, "button");
            actions.AddAttribute(1, "class", "btn btn-secondary");
            actions.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => TriggerNodeUpdate(node.Id)));
            actions.AddAttribute(3, "title", "Update Node");
            actions.AddContent(4, "Update");
            actions.CloseElement();
            actions.OpenElement(5, "button");
            actions.AddAttribute(6, "class", "btn btn-danger");
            actions.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteNode(node.Id)));
            actions.AddAttribute(8, "title", "Delete");
            actions.AddContent(9, "Delete");
            actions.CloseElement();
        }));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// The first render can happen before this await completes, so the table may briefly show the
    /// empty state.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await LoadNodes();
    }

    /// <summary>
    /// Fetches the full node list and replaces _nodes with it.
    /// </summary>
    private async Task LoadNodes()
    {
        try
        {
            _nodes = await NodeService.GetAllNodesAsync();
        }
        catch (Exception ex)
        {
            // On failure _nodes keeps its previous contents, and the error banner explains why.
            _errorMessage = "Failed to load components: " + ex.Message;
        }
    }

    /// <summary>
    /// Creates a node from the trimmed name. On success it shows the returned API key once, clears
    /// the input and reloads the list.
    /// </summary>
    private async Task CreateNode()
    {
        if (string.IsNullOrWhiteSpace(_newNodeName)) return;
        // Clears a stale error before trying, so a successful creation leaves no old banner
        // behind.
        _errorMessage = null;

        try
        {
            var node = await NodeService.CreateNodeAsync(_newNodeName.Trim());
            _createdApiKey = node.ApiKey;
            _showApiKey = true;
            _newNodeName = "";
            // If the reload fails, its own error banner appears but the key panel still shows the
            // new key.
            await LoadNodes();
        }
        catch (InvalidOperationException ex)
        {
            // InvalidOperationException messages are shown unchanged, while any other exception is
            // prefixed with INITIALIZATION_FAILED.
            _errorMessage = ex.Message;
        }
        catch (Exception ex)
        {
            _errorMessage = "INITIALIZATION_FAILED: " + ex.Message;
        }
    }

    /// <summary>
    /// Deletes the node and reloads the list. If either step throws, the error replaces the banner
    /// text and the table keeps its last contents.
    /// </summary>
    private async Task DeleteNode(Guid nodeId)
    {
        try
        {
            await NodeService.DeleteNodeAsync(nodeId);
            await LoadNodes();
        }
        catch (Exception ex)
        {
            _errorMessage = "DELETION_FAILED: " + ex.Message;
        }
    }

    /// <summary>
    /// Asks UpdateService to send an update to one node and routes the returned text to either the
    /// error or the status banner. The list is not reloaded here.
    /// </summary>
    private async Task TriggerNodeUpdate(Guid nodeId)
    {
        _statusMessage = null;
        _errorMessage = null;

        try
        {
            var result = await UpdateService.TriggerNodeUpdateAsync(nodeId);

            // The outcome is read from the text of the result: one that starts with any of these
            // five prefixes is shown as an error. For example, "Node is offline …" goes to
            // _errorMessage, and any other text goes to _statusMessage.
            if (result.StartsWith("Node is offline") ||
                result.StartsWith("Could not") ||
                result.StartsWith("No artifact") ||
                result.StartsWith("UpdateSettings") ||
                result.StartsWith("Node not found"))
            {
                _errorMessage = result;
                return;
            }

            _statusMessage = result;
        }
        catch (Exception ex)
        {
            // Only exceptions thrown by the call reach this point; results classified as errors
            // above return before setting the status.
            _errorMessage = "UPDATE_COMMAND_FAILED: " + ex.Message;
        }
    }

    /// <summary>
    /// This is the nested class that [InteractiveServerRenderMode] above refers to. It
    /// puts the page in interactive server mode, which the onclick and onchange handlers need in
    /// order to run.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
