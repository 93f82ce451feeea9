/*
 * Renders the S3 storage page at /storage, with stat cards summarising the loaded buckets, a table
 * of buckets with usage bars, and a modal form for creating a bucket. On initialization it reads
 * the signed-in user's id from the authentication state. It then loads buckets and nodes through
 * BucketService and NodeService into fields that BuildRenderTree reads. The render tree is built
 * by hand: BuildRenderTree calls the Render* helpers, and each helper continues the same rising
 * range of sequence numbers so the renderer's diffing sees stable positions. A successful create
 * and every delete go through the services and then call LoadData, so the table redraws from
 * freshly fetched lists.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using GameCore.Master.Components.Shared;
using GameCore.Master.Services;
using GameCore.Shared.DTOs;
using GameCore.Shared.Enums;
using System.Globalization;
using System.Security.Claims;

namespace GameCore.Master.Components.Pages.Storage;

/// <summary>
/// The page is routed at /storage and marked for interactive server rendering, so the onclick and
/// binder callbacks below run as server-side event handlers.
/// </summary>
[Route("/storage")]
[InteractiveServerRenderMode]
public class BucketList : ComponentBase
{
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = default!;
    [Inject] private NodeService NodeService { get; set; } = default!;
    [Inject] private BucketService BucketService { get; set; } = default!;

    /// <summary>
    /// Both lists are replaced wholesale by LoadData rather than edited in place, and they start
    /// empty so the first render works before any data arrives.
    /// </summary>
    private List<BucketDto> _buckets = new();
    private List<NodeDto> _nodes = new();
    /// <summary>
    /// Starts true so the first render, which can happen before OnInitializedAsync finishes, shows
    /// the loading message instead of the empty-state message.
    /// </summary>
    private bool _loading = true;
    private string _newName = "";
    /// <summary>
    /// Holds the raw option value from the node select as text; CreateBucket parses it to a Guid
    /// only after checking that it is not blank.
    /// </summary>
    private string _newNodeId = "";
    /// <summary>
    /// Only the exact text "public" makes a bucket public; any other value, including the default,
    /// creates a private bucket.
    /// </summary>
    private string _newAccess = "private";
    private string _createError = "";
    /// <summary>
    /// Filled from the NameIdentifier claim in OnInitializedAsync and used to grant the creator
    /// Admin access on each new bucket.
    /// </summary>
    private Guid _currentUserId;
    private bool _showCreateModal;
    /// <summary>
    /// Null means the quota field is blank; CreateBucket treats null and 0 alike as unlimited.
    /// </summary>
    private int? _newQuotaGb;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "S3 Storage - GameCore")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");

        builder.OpenComponent<PageHeader>(4);
        builder.AddComponentParameter(5, "Title", "S3 Storage");
        builder.AddComponentParameter(6, "Subtitle", "Create and browse S3-compatible buckets");
        builder.AddAttribute(7, "Actions", (RenderFragment)RenderHeaderActions);
        builder.CloseComponent();
        builder.AddMarkupContent(13, "\r\n\r\n");

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "gc-statgrid");
        // The four cards are computed from _buckets on every render, so they always match the
        // table below them.
        RenderStatCard(builder, 16, "Buckets", "font-size:26px", _buckets.Count);
        builder.AddMarkupContent(23, "\r\n    ");
        RenderStatCard(builder, 24, "Public Read", "font-size:26px;color:var(--color-accent-300)", _buckets.Count(b => b.IsPublic));
        builder.AddMarkupContent(31, "\r\n    ");
        RenderStatCard(builder, 32, "Private", "font-size:26px", _buckets.Count(b => !b.IsPublic));
        builder.AddMarkupContent(39, "\r\n    ");
        // Counts distinct node ids among the buckets, not the nodes list; for example, three
        // buckets spread over two nodes shows 2.
        RenderStatCard(builder, 40, "Nodes Hosting", "font-size:26px", _buckets.Select(b => b.NodeId).Distinct().Count());
        builder.CloseElement();
        builder.AddMarkupContent(47, "\r\n\r\n");

        builder.OpenElement(48, "div");
        builder.AddAttribute(49, "class", "card");
        // The loading check comes first so that a list which is empty only because it has not been
        // fetched yet is not shown as "No buckets yet".
        if (_loading)
        {
            builder.AddMarkupContent(50, "<div class=\"empty-state\">Loading buckets...</div>");
        }
        else if (!_buckets.Any())
        {
            builder.AddMarkupContent(51, "<div class=\"empty-state\"><div class=\"empty-icon\">🪣</div>\r\n            <div>No buckets yet</div>\r\n            <div class=\"text-muted\">Create a bucket to start storing objects on your nodes.</div></div>");
        }
        else
        {
            RenderBucketTable(builder);
        }
        builder.CloseElement();
        builder.AddMarkupContent(111, "\r\n\r\n");

        // The modal stays in the tree on every render and is shown or hidden through IsOpen, so
        // the form's field values survive while it is closed.
        builder.OpenComponent<Modal>(112);
        builder.AddComponentParameter(113, "IsOpen", _showCreateModal);
        builder.AddComponentParameter(114, "Title", "Create Bucket");
        builder.AddComponentParameter(115, "OnClose", EventCallback.Factory.Create(this, CloseCreateModal));
        builder.AddAttribute(116, "ChildContent", (RenderFragment)RenderCreateForm);
        // Sequence 170 follows the numbers 117 to 169 used inside RenderCreateForm, keeping every
        // number in this component unique.
        builder.AddAttribute(170, "FooterContent", (RenderFragment)RenderCreateFooter);
        builder.CloseComponent();
    }

    private void RenderHeaderActions(RenderTreeBuilder actions)
    {
        actions.AddMarkupContent(8, "<a href=\"/storage/keys\" class=\"btn btn-secondary\">🔑 Access Keys</a>\r\n        ");
        actions.OpenElement(9, "button");
        actions.AddAttribute(10, "class", "btn btn-primary");
        // Opening the modal goes through OpenCreateModal, which clears the previous form input and
        // error first.
        actions.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenCreateModal));
        actions.AddContent(12, "+ Create Bucket");
        actions.CloseElement();
    }

    private static void RenderStatCard(RenderTreeBuilder builder, int sequence, string label, string valueStyle, int value)
    {
        // The region gives the element inside it its own sequence scope, so the same numbers 0 to
        // 6 can be reused for all four cards without clashing.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card");
        builder.AddMarkupContent(2, $"<div class=\"card-kicker\">{label}</div>");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "card-title");
        builder.AddAttribute(5, "style", valueStyle);
        builder.AddContent(6, value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderBucketTable(RenderTreeBuilder builder)
    {
        builder.OpenElement(52, "table");
        builder.AddAttribute(53, "class", "gc-table table");
        builder.AddMarkupContent(54, "<thead><tr><th>Name</th><th>Access</th><th>Node</th><th>Usage</th><th>Created</th><th>Actions</th></tr></thead>\r\n            ");
        builder.OpenElement(55, "tbody");
        // Every row reuses sequences 56 to 110; the renderer matches rows by position, as no key
        // is set.
        foreach (var bucket in _buckets)
        {
            builder.OpenElement(56, "tr");

            builder.OpenElement(57, "td");
            builder.AddAttribute(58, "data-label", "NAME");
            builder.AddAttribute(59, "style", "font-weight:500");
            builder.AddContent(60, bucket.Name);
            builder.CloseElement();
            builder.AddMarkupContent(61, "\r\n                        ");

            builder.OpenElement(62, "td");
            builder.AddAttribute(63, "data-label", "ACCESS");
            builder.OpenElement(64, "span");
            builder.AddAttribute(65, "class", bucket.IsPublic ? "tag tag-accent" : "tag tag-neutral");
            builder.AddContent(66, bucket.IsPublic ? "Public Read" : "Private");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(67, "\r\n                        ");

            builder.OpenElement(68, "td");
            builder.AddAttribute(69, "data-label", "NODE");
            builder.AddAttribute(70, "class", "text-muted");
            builder.AddContent(71, bucket.NodeName);
            builder.CloseElement();
            builder.AddMarkupContent(72, "\r\n                        ");

            builder.OpenElement(73, "td");
            builder.AddAttribute(74, "data-label", "USAGE");
            builder.AddAttribute(75, "style", "min-width:140px");
            // Only a positive quota draws a bar; a null, zero or negative quota falls to the
            // Unlimited branch, which shows just the bytes used.
            if (bucket.QuotaBytes is long quota && quota > 0)
            {
                builder.OpenElement(76, "div");
                builder.AddAttribute(77, "style", "font-size:11.5px");
                builder.AddAttribute(78, "class", "text-muted");
                builder.AddContent(79, UiHelpers.FormatBytes(bucket.UsedBytes));
                builder.AddContent(80, " / ");
                builder.AddContent(81, UiHelpers.FormatBytes(quota));
                builder.CloseElement();
                builder.AddMarkupContent(82, "\r\n                                ");
                builder.OpenElement(83, "div");
                builder.AddAttribute(84, "style", "height:5px;background:var(--color-neutral-800);border-radius:3px;overflow:hidden;margin-top:3px");
                builder.OpenElement(85, "div");
                // Width and colour both come from UsagePercent; for example, 8 GB used of a 10 GB
                // quota gives 80%, which shows in the warning colour.
                builder.AddAttribute(86, "style", $"height:100%;background:{UsageBarColor(bucket.UsedBytes, quota)};width:{UsagePercent(bucket.UsedBytes, quota)}%");
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(87, "span");
                builder.AddAttribute(88, "class", "text-muted");
                builder.AddAttribute(89, "style", "font-size:11.5px");
                builder.AddContent(90, UiHelpers.FormatBytes(bucket.UsedBytes));
                builder.AddMarkupContent(91, " · Unlimited");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(92, "\r\n                        ");

            builder.OpenElement(93, "td");
            builder.AddAttribute(94, "data-label", "CREATED");
            builder.AddAttribute(95, "class", "text-muted");
            builder.AddContent(96, bucket.CreatedAt.ToString("yyyy-MM-dd"));
            builder.CloseElement();
            builder.AddMarkupContent(97, "\r\n                        ");

            builder.OpenElement(98, "td");
            builder.AddAttribute(99, "data-label", "ACTIONS");
            builder.AddAttribute(100, "class", "gc-td-actions");
            builder.AddAttribute(101, "style", "display:flex;gap:var(--space-2)");
            builder.OpenElement(102, "a");
            // The Browse link addresses the bucket by its node id and slug rather than by its own
            // id.
            builder.AddAttribute(103, "href", $"/storage/{bucket.NodeId}/{bucket.Slug}");
            builder.AddAttribute(104, "class", "btn btn-ghost");
            builder.AddContent(105, "Browse");
            builder.CloseElement();
            builder.AddMarkupContent(106, "\r\n                            ");
            builder.OpenElement(107, "button");
            builder.AddAttribute(108, "class", "btn btn-secondary");
            // The lambda captures the loop variable, and C# gives each foreach iteration its own
            // copy, so each row's button deletes its own bucket.
            builder.AddAttribute(109, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteBucket(bucket)));
            builder.AddContent(110, "Delete");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderCreateForm(RenderTreeBuilder form)
    {
        form.OpenElement(117, "div");
        form.AddAttribute(118, "class", "field");
        form.AddMarkupContent(119, "<label>Bucket Name</label>\r\n            ");
        form.OpenElement(120, "input");
        form.AddAttribute(121, "class", "input");
        form.AddAttribute(122, "placeholder", "gamecore-my-bucket");
        form.AddAttribute(123, "value", BindConverter.FormatValue(_newName));
        // The binder writes _newName on every keystroke; SetUpdatesAttributeName tells the
        // renderer that this event updates "value", so diffing does not overwrite what the user
        // typed.
        form.AddAttribute(124, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => _newName = value, _newName));
        form.SetUpdatesAttributeName("value");
        form.CloseElement();
        form.CloseElement();
        form.AddMarkupContent(125, "\r\n        ");

        form.OpenElement(126, "div");
        form.AddAttribute(127, "class", "field");
        form.AddMarkupContent(128, "<label>Node</label>\r\n            ");
        form.OpenElement(129, "select");
        form.AddAttribute(130, "class", "input");
        form.AddAttribute(131, "value", BindConverter.FormatValue(_newNodeId));
        form.AddAttribute(132, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _newNodeId = value, _newNodeId));
        form.SetUpdatesAttributeName("value");
        form.OpenElement(133, "option");
        // The placeholder option carries no value, so leaving it selected keeps _newNodeId blank
        // and CreateBucket rejects the form.
        form.AddAttribute(134, "value");
        form.AddContent(135, "Choose target node...");
        form.CloseElement();
        // Only nodes reported as online are offered as targets, while the table still lists
        // buckets on any node.
        foreach (var node in _nodes.Where(n => n.IsOnline))
        {
            form.OpenElement(136, "option");
            form.AddAttribute(137, "value", node.Id);
            form.AddContent(138, node.Name);
            form.CloseElement();
        }
        form.CloseElement();
        form.CloseElement();
        form.AddMarkupContent(139, "\r\n        ");

        form.OpenElement(140, "div");
        form.AddAttribute(141, "class", "field");
        form.AddMarkupContent(142, "<label>Access</label>\r\n            ");
        form.OpenElement(143, "select");
        form.AddAttribute(144, "class", "input");
        form.AddAttribute(145, "value", BindConverter.FormatValue(_newAccess));
        form.AddAttribute(146, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _newAccess = value, _newAccess));
        form.SetUpdatesAttributeName("value");
        form.OpenElement(147, "option");
        form.AddAttribute(148, "value", "private");
        form.AddContent(149, "Private");
        form.CloseElement();
        form.AddMarkupContent(150, "\r\n                ");
        form.OpenElement(151, "option");
        form.AddAttribute(152, "value", "public");
        form.AddContent(153, "Public Read");
        form.CloseElement();
        form.CloseElement();
        form.CloseElement();
        form.AddMarkupContent(154, "\r\n        ");

        form.OpenElement(155, "div");
        form.AddAttribute(156, "class", "field");
        form.AddMarkupContent(157, "<label>Quota (GB, blank = unlimited)</label>\r\n            ");
        form.OpenElement(158, "input");
        form.AddAttribute(159, "class", "input");
        form.AddAttribute(160, "type", "number");
        form.AddAttribute(161, "min", "0");
        form.AddAttribute(162, "step", "1");
        form.AddAttribute(163, "placeholder", "Unlimited");
        form.AddAttribute(164, "value", BindConverter.FormatValue(_newQuotaGb, CultureInfo.InvariantCulture));
        // The int? binder with invariant culture turns a blank field into null and parses digits
        // the same way whatever the server culture is.
        form.AddAttribute(165, "onchange", EventCallback.Factory.CreateBinder(this, (int? value) => _newQuotaGb = value, _newQuotaGb, CultureInfo.InvariantCulture));
        form.SetUpdatesAttributeName("value");
        form.CloseElement();
        form.CloseElement();

        // The error line appears only after a failed CreateBucket, and OpenCreateModal clears it
        // again.
        if (!string.IsNullOrEmpty(_createError))
        {
            form.OpenElement(166, "div");
            form.AddAttribute(167, "class", "tag tag-danger");
            form.AddAttribute(168, "style", "display:block");
            form.AddContent(169, _createError);
            form.CloseElement();
        }
    }

    private void RenderCreateFooter(RenderTreeBuilder footer)
    {
        footer.OpenElement(171, "button");
        footer.AddAttribute(172, "class", "btn btn-secondary");
        footer.AddAttribute(173, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseCreateModal));
        footer.AddContent(174, "Cancel");
        footer.CloseElement();
        footer.AddMarkupContent(175, "\r\n        ");
        footer.OpenElement(176, "button");
        footer.AddAttribute(177, "class", "btn btn-primary");
        // Create only submits; all validation happens inside CreateBucket, which keeps the modal
        // open when it fails.
        footer.AddAttribute(178, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateBucket));
        footer.AddContent(179, "Create");
        footer.CloseElement();
    }

    // Quota is edited/displayed in GB but stored as bytes. Null / 0 = unlimited.
    private static int UsagePercent(long used, long quota) =>
        quota > 0 ? (int)Math.Min(100, used * 100 / quota) : 0;

    /// <summary>
    /// For example, 950 MB of a 1000 MB quota gives 95 (danger), 700 gives 70 (warning), and 699
    /// gives 69 because the integer division truncates, so it keeps the accent colour.
    /// </summary>
    private static string UsageBarColor(long used, long quota)
    {
        int pct = UsagePercent(used, quota);
        if (pct >= 90) return "var(--status-danger)";
        if (pct >= 70) return "var(--status-warning)";
        return "var(--color-accent)";
    }

    protected override async Task OnInitializedAsync()
    {
        // The user id comes from the NameIdentifier claim of the authentication state, which the
        // interactive circuit carries too. If the claim is missing or is not a Guid, the page is
        // denied.
        var userIdClaim = (await AuthStateProvider.GetAuthenticationStateAsync()).User
            .FindFirst(ClaimTypes.NameIdentifier)?.Value;
        // Returning here skips LoadData, so a denied user never triggers the service calls, and
        // _loading is left true.
        if (!Guid.TryParse(userIdClaim, out _currentUserId)) { Navigation.NavigateTo("/403"); return; }

        await LoadData();
    }

    /// <summary>
    /// Buckets are fetched before nodes, one after the other; _loading is cleared only after both
    /// calls have returned.
    /// </summary>
    private async Task LoadData()
    {
        _loading = true;
        _buckets = await BucketService.GetAllAsync();
        _nodes = await NodeService.GetAllNodesAsync();
        _loading = false;
    }

    /// <summary>
    /// Resets every field to its default before the modal is shown, so values from an earlier or
    /// cancelled attempt do not carry over.
    /// </summary>
    private void OpenCreateModal()
    {
        _newName = "";
        _newNodeId = "";
        _newAccess = "private";
        _newQuotaGb = null;
        _createError = "";
        _showCreateModal = true;
    }

    /// <summary>
    /// Only hides the modal; the field values stay until the next OpenCreateModal.
    /// </summary>
    private void CloseCreateModal()
    {
        _showCreateModal = false;
    }

    private async Task CreateBucket()
    {
        // The whitespace checks come before Guid.Parse, so a blank node selection is reported as a
        // form error rather than reaching the parse.
        if (string.IsNullOrWhiteSpace(_newName) || string.IsNullOrWhiteSpace(_newNodeId))
        {
            _createError = "Name and node are required.";
            return;
        }

        // The slug is the trimmed name in lower case, with no other change; for example, "
        // My-Bucket " becomes "my-bucket" while the stored name stays "My-Bucket".
        var slug = _newName.Trim().ToLowerInvariant();
        // Store as bytes; null/blank/0 => unlimited.
        long? quotaBytes = _newQuotaGb is > 0
            ? _newQuotaGb.Value * 1024L * 1024L * 1024L
            : null;

        // The 1024L factors make the multiplication run in long, so a quota such as 5 GB becomes
        // 5,368,709,120 bytes without int overflow.
        var bucket = await BucketService.CreateAsync(
            Guid.Parse(_newNodeId),
            _newName.Trim(),
            slug,
            _newAccess == "public",
            quotaBytes);

        // A null result means the service did not create the bucket; the modal stays open with the
        // error, and the lists are not reloaded.
        if (bucket == null)
        {
            _createError = "Failed to create bucket - name may be invalid or already taken on this node.";
            return;
        }

        // This needs the new bucket's id, so it can only run after a successful create; it gives
        // the creating user Admin access on that bucket.
        await BucketService.AssignUserAsync(bucket.Id, _currentUserId, AccessLevel.Admin);

        // Closing before reloading hides the modal, and the handler's completion then re-renders
        // the page with the new bucket in the table.
        CloseCreateModal();
        await LoadData();
    }

    private async Task DeleteBucket(BucketDto bucket)
    {
        // Deletion runs at once on click, and the list is then fetched again instead of removing
        // the row locally.
        await BucketService.DeleteAsync(bucket.Id);
        await LoadData();
    }

    /// <summary>
    /// Supplies RenderMode.InteractiveServer as the render mode for the
    /// [InteractiveServerRenderMode] attribute on this component.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
